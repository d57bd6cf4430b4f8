using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Headless;
using Galvanor.Models;
using Galvanor.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Galvanor.Tests.Stand))]
// The tests share the process environment (XDG folders, PATH) and the tunnel marker.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvanor.Tests;

/// <summary>
/// The stand-ins started by stubs/session.sh, and a fresh per-test home for what the program saves.
/// </summary>
public static class Stand
{
    public const string Password = "correct horse battery";
    public static readonly RuntimeConfig Config = RuntimeConfig.Load();
    private static readonly HttpClient Http = new();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>A new store in new XDG folders, as on a computer where Galvanor never ran.</summary>
    public static SecureStore Fresh()
    {
        var home = Directory.CreateTempSubdirectory("galvanor-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(home, "cache"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", home);
        return new SecureStore();
    }

    public static string NewEmail() => $"t{Guid.NewGuid():N}@example.com";

    /// <summary>The newest code that the service sent to this address.</summary>
    public static string CodeFor(string email) =>
        File.ReadLines(Environment.GetEnvironmentVariable("GALVANOR_OUTBOX")!)
            .Where(line => line.Contains(" to " + email + ":")).Select(line => Regex.Match(line, "[0-9]{6}$").Value).Last();

    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            await Task.Delay(50);
        }
    }

    /// <summary>Creates an account through the sign-up form of a model and leaves it signed in.</summary>
    public static async Task<string> SignUp(AppModel model, string? email = null)
    {
        email ??= NewEmail();
        model.SwitchAuth("register");
        model.Email = email;
        await model.Authenticate(Password);
        model.Code = CodeFor(email);
        await model.Authenticate("");
        await Until(() => model.ShowHome && model.Account is not null && model.Locations.Count > 0);
        return email;
    }

    /// <summary>Puts first on PATH a browser that opens nothing; returns the PATH to put back.</summary>
    public static string QuietBrowser()
    {
        var path = Environment.GetEnvironmentVariable("PATH")!;
        var quiet = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(quiet, "xdg-open"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(quiet, "xdg-open"), UnixFileMode.UserExecute | UnixFileMode.UserRead);
        Environment.SetEnvironmentVariable("PATH", quiet + ":" + path);
        return path;
    }

    /// <summary>A test's own call to the billing stand-in: pays the account's open checkout.</summary>
    public static async Task Pay(string email) =>
        (await Http.PostAsync("https://api.galvanor.test/stand-in/pay", Json(new { email }))).EnsureSuccessStatusCode();

    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>Signs in straight at the service and returns the bearer, for setting up other devices.</summary>
    public static async Task<string> Bearer(string email)
    {
        var reply = await Http.PostAsync("https://api.galvanor.test/v1/auth/login", Json(new { email, password = Password }));
        return (await reply.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<Dictionary<string, object>>())!["access_token"].ToString()!;
    }

    public static async Task AddDevice(string bearer)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.galvanor.test/v1/devices")
        {
            Content = Json(new { installation_id = Guid.NewGuid().ToString(), device_name = "Other PC", platform = "linux" }),
        };
        request.Headers.Authorization = new("Bearer", bearer);
        (await Http.SendAsync(request)).EnsureSuccessStatusCode();
    }
}
