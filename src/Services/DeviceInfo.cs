using System.Text;

namespace Galvanor.Services;

/// <summary>
/// Names what this device is, for the panel. Read from the system rather than typed by the
/// user: what a person announces about a machine and what the machine is are not always the
/// same thing, and this panel is for telling devices apart.
/// </summary>
public static class DeviceInfo
{
    /// <summary>"Bosgame M5", or just the make when there is no model - the make is usually the half that matters.</summary>
    public static string Model { get; } = ReadModel();

    /// <summary>The OS as it calls itself - "fedora 44", not the kernel build string.</summary>
    public static string OSVersion { get; } = ReadVersion();

    /// <summary>Our own name and version.</summary>
    public static string UserAgent { get; } =
        "Galvanor/" + (typeof(DeviceInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>
    /// The machine's own id - a device credential is scoped to a machine, not to a person.
    /// Omitted where the system does not say: an invented one would attach credentials to nothing.
    /// </summary>
    public static string? MachineId => ReadMachineId("/etc/machine-id") ?? ReadMachineId("/var/lib/dbus/machine-id");

    /// <summary>The account that is running us, as its real uid.</summary>
    public static string? UserId => ReadUid();

    /// <summary>
    /// An empty file or "uninitialized" gives null, so the dbus copy is tried next. Any read error
    /// also gives null.
    /// </summary>
    private static string? ReadMachineId(string path)
    {
        try
        {
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return text.Length > 0 && text != "uninitialized" ? text : null;
        }
        catch { return null; }
    }

    private static string? ReadUid()
    {
        try
        {
            foreach (var line in File.ReadLines("/proc/self/status"))
                if (line.StartsWith("Uid:"))
                    // The real uid - the first of the four, the one that is actually running us.
                    return line[4..].Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
        catch { }
        // Null when /proc is unreadable or has no Uid line.
        return null;
    }

    private static string ReadVersion()
    {
        try
        {
            string? name = null, version = null;
            // ID=fedora and VERSION_ID=44 give "fedora 44". A later duplicate line overrides an
            // earlier one.
            foreach (var line in File.ReadLines("/etc/os-release"))
            {
                if (line.StartsWith("ID=")) name = Clean(line[3..].Trim('"', '\''));
                else if (line.StartsWith("VERSION_ID=")) version = Clean(line[11..].Trim('"', '\''));
            }
            // Without VERSION_ID, Clean trims the trailing space, giving "fedora".
            if (name?.Length > 0) return Clean(name + " " + version);
        }
        catch { }
        // Fallback when os-release is unreadable or has no ID. "unknown" if even that cleans to
        // empty.
        return Clean(Environment.OSVersion.Version.ToString()) is { Length: > 0 } v ? v : "unknown";
    }

    private static string ReadModel()
    {
        try
        {
            var vendor = Clean(Read("sys_vendor"));
            var product = Clean(Read("product_name"));
            // Vendor "Bosgame" with product "M5" gives "Bosgame M5"; a product already starting
            // with the vendor is kept as is. An empty product gives the vendor alone, and "Linux
            // PC" when that is empty too.
            if (product.Length > 0)
                return Clean(vendor.Length > 0 && !product.StartsWith(vendor, StringComparison.OrdinalIgnoreCase)
                    ? vendor + " " + product : product);
            if (vendor.Length > 0) return vendor;
        }
        catch { }
        return "Linux PC";
    }

    private static string Read(string name)
    {
        var path = "/sys/class/dmi/id/" + name;
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>
    /// Keeps printable ASCII only, collapses runs of spaces, trims, caps at 64 characters and
    /// blanks known filler. "Acme   Box\n" gives "Acme Box"; a tab is dropped, not turned into a
    /// space.
    /// </summary>
    private static string Clean(string value)
    {
        var sb = new StringBuilder();
        foreach (var c in value ?? "")
        {
            if (c < ' ' || c > '~') continue;
            if (c == ' ' && (sb.Length == 0 || sb[^1] == ' ')) continue;
            sb.Append(c);
        }
        var result = sb.ToString().Trim();
        if (result.Length > 64) result = result[..64].TrimEnd();
        // Vendors fill these fields with their own filler when a board has no real identity
        // (common on cheap mini PCs: "To Be Filled By O.E.M."), which is worse than saying nothing.
        return result.Contains("O.E.M", StringComparison.OrdinalIgnoreCase)
               || result.Contains("System Product Name", StringComparison.OrdinalIgnoreCase)
               || result.Contains("System manufacturer", StringComparison.OrdinalIgnoreCase)
               || result.Equals("Default string", StringComparison.OrdinalIgnoreCase)
            ? ""
            : result;
    }
}
