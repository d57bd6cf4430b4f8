using Tmds.DBus.Protocol;

namespace Galvanor.Services;

/// <summary>
/// Whether a StatusNotifier host (a system tray) is registered on the session bus.
/// </summary>
public static class TrayHost
{
    /// <summary>
    /// Connecting and the call each get their own Limit, so the whole check can take about four
    /// seconds.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(2);

    /// <summary>Asks the StatusNotifierWatcher whether a host is registered. False when there is
    /// no session bus, no answer in time, or any error. Uses its own connection.</summary>
    public static async Task<bool> Available()
    {
        try
        {
            var address = DBusAddress.Session;
            // Without a session bus address, no connection is attempted.
            if (string.IsNullOrEmpty(address))
                return false;
            using var connection = new DBusConnection(address);
            await connection.ConnectAsync().AsTask().WaitAsync(Limit);
            return await connection.CallMethodAsync(Question(connection), static (message, _) =>
            {
                // Properties.Get replies with a variant: its signature, then the boolean.
                var reader = message.GetBodyReader();
                reader.ReadSignature("b");
                return reader.ReadBool();
            }).WaitAsync(Limit);
        }
        catch
        {
            // Timeouts, a missing watcher and malformed replies all read as no tray. The
            // connection is disposed either way.
            return false;
        }
    }

    private static MessageBuffer Question(DBusConnection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: "org.kde.StatusNotifierWatcher",
            path: "/StatusNotifierWatcher",
            @interface: "org.freedesktop.DBus.Properties",
            member: "Get",
            signature: "ss"
        );
        // Properties.Get takes the interface name, then the property name.
        writer.WriteString("org.kde.StatusNotifierWatcher");
        writer.WriteString("IsStatusNotifierHostRegistered");
        return writer.CreateMessage();
    }
}
