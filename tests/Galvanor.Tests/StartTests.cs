/*
 * Tests startup and the tray. Started builds App on a classic desktop lifetime with Program.First
 * set for that one call, and returns the window it opens. Said joins every TextBlock in that
 * window's logical tree so notices can be searched. The single-copy test claims the instance twice
 * in the same process. The tray test launches the built Galvanor binary and talks to it through
 * the trayhost.py script, one process per command.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Galvanor.Views;

namespace Galvanor.Tests;

// Jobs 1 and 17: the start (one copy, the notices) and the tray through the tray host stand-in.
public class StartTests
{
    private static Window Started(bool first)
    {
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        var app = new App { ApplicationLifetime = desktop };
        // Program.First is put back to true in the finally block, so a failed start does not leave
        // later tests looking like a second copy.
        Program.First = first;
        try { app.OnFrameworkInitializationCompleted(); }
        finally { Program.First = true; }
        return desktop.MainWindow!;
    }

    private static string Said(Window window) =>
        string.Join("\n", window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    [AvaloniaFact]
    public async Task A_second_copy_asks_the_first_and_a_bad_configuration_is_told()
    {
        Stand.Fresh();
        bool? asked = null;
        Program.Asked += restore => asked = restore;
        // The first claim succeeds; the second fails, and the value it passes reaches the Asked
        // handler as restore, which the wait below expects to be true.
        Assert.True(Program.Claim(false));
        Assert.False(Program.Claim(true));
        await Stand.Until(() => asked == true);
        // A start that is not the first copy opens a window that only gives the already-open
        // notice.
        Assert.Contains("Galvanor VPN is already open.", Said(Started(false)));

        var runtime = Path.Combine(AppContext.BaseDirectory, "runtime.json");
        var good = File.ReadAllText(runtime);
        // Turning the API address from https to http makes the configuration load fail; the
        // finally block writes the original file back for other tests.
        File.WriteAllText(runtime, good.Replace("https://api.galvanor.test/", "http://api.galvanor.test/"));
        try { Assert.Contains("Galvanor could not load its configuration.", Said(Started(true))); }
        finally { File.WriteAllText(runtime, good); }
    }

    [Fact]
    public async Task The_tray_shows_status_opens_and_quits()
    {
        Stand.Fresh();
        // Climbs five directories from the build output to reach the stubs folder in the source
        // tree.
        var tray = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/trayhost.py"));
        async Task<string> Tray(params string[] args)
        {
            using var host = Process.Start(new ProcessStartInfo(tray, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Reads the whole output before waiting for exit, which avoids blocking on a full
            // output pipe.
            var said = await host.StandardOutput.ReadToEndAsync();
            await host.WaitForExitAsync();
            return said;
        }
        using var app = Process.Start(Path.Combine(AppContext.BaseDirectory, "Galvanor"))!;
        try
        {
            var menu = "";
            // The app's tray menu needs time to register, so the menu is polled until its Quit
            // entry shows up, and the last output is kept in menu.
            await Stand.Until(() => (menu = Tray("menu").Result).Contains("Quit Galvanor VPN"), 60);
            // While signed out, the connect item and the location item are expected in the
            // disabled states shown.
            Assert.Contains("Sign in to connect  [disabled]", menu);
            Assert.Contains("Location  [disabled, hidden]", menu);
            await Tray("click", "Open Galvanor VPN");
            await Tray("click", "Quit Galvanor VPN");
            // Clicking Quit must end the process within 30 seconds; the finally block kills it
            // otherwise.
            await app.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { if (!app.HasExited) app.Kill(); }
    }
}
