using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Avalonia;

namespace Galvanor;

/// <summary>
/// The start: one copy per user. A second copy asks the first to come forward (and to restore
/// internet when it was started with <see cref="RestoreArgument"/>), then shows App's notice.
/// </summary>
public static class Program
{
    /// <summary>The argument of the applications menu's "Restore internet" entry.</summary>
    public const string RestoreArgument = "--restore-internet";

    public static bool First { get; internal set; } = true;
    public static bool RestoreInternet { get; private set; }

    /// <summary>Raised in the first copy, on a background thread, with whether restore was asked.</summary>
    public static event Action<bool>? Asked;

    private static Socket? listener;

    private static string SocketPath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } run ? run : Path.GetTempPath(),
        $"galvanor-vpn-{Environment.UserName}.sock");

    [STAThread]
    public static int Main(string[] args)
    {
        // AppUpdater.RelaunchAfterUpdate starts this copy with the old one's id; it waits for that
        // copy to end before claiming the single-copy socket.
        var after = Array.IndexOf(args, "--after-update");
        if (after >= 0 && after + 1 < args.Length && int.TryParse(args[after + 1], out var pid))
        {
            try { using var old = Process.GetProcessById(pid); old.WaitForExit(); }
            catch (ArgumentException) { }
        }
        RestoreInternet = args.Contains(RestoreArgument);
        First = Claim(RestoreInternet);
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>True when this is the first copy; otherwise the running copy has been asked.</summary>
    internal static bool Claim(bool restore)
    {
        var endpoint = new UnixDomainSocketEndPoint(SocketPath);
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.Connect(endpoint);
            client.Send(Encoding.ASCII.GetBytes(restore ? "restore\n" : "surface\n"));
            return false;
        }
        catch (SocketException) { }
        try
        {
            // Nothing answered, so a socket file left by an ended copy is replaced.
            File.Delete(SocketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(endpoint);
            listener.Listen(4);
            _ = Task.Run(Listen);
        }
        catch (Exception error) when (error is SocketException or IOException or UnauthorizedAccessException) { }
        return true;
    }

    private static async Task Listen()
    {
        while (listener is not null)
        {
            try
            {
                using var client = await listener.AcceptAsync();
                var buffer = new byte[16];
                var read = await client.ReceiveAsync(buffer);
                Asked?.Invoke(Encoding.ASCII.GetString(buffer, 0, read).Trim() == "restore");
            }
            catch (SocketException) { }
        }
    }
}
