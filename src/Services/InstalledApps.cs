using Avalonia.Media.Imaging;
using Galvanor.Models;

namespace Galvanor.Services;

/// <param name="File">The program - the file the split is applied by.</param>
/// <param name="Icon">A small decoded picture, or null where none could be had.</param>
public sealed record InstalledApp(string File, string Name, Bitmap? Icon);

/// <summary>
///     What is installed on this computer, read from its .desktop entries - nothing about an application's behaviour is
///     declared anywhere, it is here to be observed.
/// </summary>
public static class InstalledApps
{
    /// <remarks>
    ///     Helpers and things nobody opens by hand. Routing loader is worse than pointless - everything it starts inherits
    ///     it.
    /// </remarks>
    private static readonly HashSet<string> Runtimes = new(StringComparer.Ordinal)
        { "sh", "bash", "dash", "zsh", "env", "flatpak", "snap", "java", "node", "perl", "ruby", "wine", "wine64", "mono", "dotnet", "xdg-open", "gtk-launch", "gio", "pkexec", "sudo", "su" };

    /// <summary>Everything there is to offer, with its name and icon.</summary>
    public static Task<IReadOnlyList<InstalledApp>> Load() => Task.Run(() => Read(true));

    /// <summary>
    ///     Which programs are installed - the cheap half of the catalogue, for deciding whether an application that has
    ///     attributed traffic *before* is still present.
    /// </summary>
    public static async Task<IReadOnlySet<string>> Files() =>
        (await Task.Run(() => Read(false))).Select(app => app.File).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// With icons false nothing is decoded, which keeps Files cheap. Roots go user data first, then
    /// XDG_DATA_DIRS, then Flatpak and snap, so a user's own entry hides a system one of the same
    /// file name.
    /// </summary>
    private static IReadOnlyList<InstalledApp> Read(bool icons)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty variable counts as unset and the default folders are used.
        var dataHome = data is { Length: > 0 } ? data : Path.Combine(home, ".local/share");
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        var folders = (dirs is { Length: > 0 } ? dirs : "/usr/local/share:/usr/share")
            .Split(':', StringSplitOptions.RemoveEmptyEntries);
        var roots = new[] { dataHome }
            .Concat(folders)
            // Flatpak installs per user and per system, and snapd has its own folder.
            .Concat(new[] { Path.Combine(dataHome, "flatpak/exports/share"), "/var/lib/flatpak/exports/share", "/var/lib/snapd/desktop" })
            .Select(folder => Path.Combine(folder, "applications"))
            .Where(Directory.Exists)
            .Distinct();
        // This process's own file and galvanor-tunnel are never offered.
        var own = Path.GetFileName(Environment.ProcessPath);
        var found = new List<InstalledApp>();
        // One entry per program file. When two entries start the same program, the first one read
        // is kept.
        var files = new HashSet<string>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var directory in roots)
        {
            List<string> entries;
            // Listed inside the try so an unreadable folder skips only that folder. A bad entry
            // below skips only that entry.
            try { entries = Directory.EnumerateFiles(directory, "*.desktop", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                // The first entry for a name wins, as launchers do it - and an entry only counts once.
                if (!seen.Add(Path.GetFileName(entry))) continue;
                try
                {
                    var described = Describe(entry);
                    if (described == null) continue;
                    var (file, name, icon) = described.Value;
                    if (file == own || file == "galvanor-tunnel" || !files.Add(file)) continue;
                    found.Add(new InstalledApp(file, name, icons ? Picture(icon) : null));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            }
        }
        // Ordered by display name, in the current culture, ignoring case.
        return found.OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static (string File, string Name, string? Icon)? Describe(string entry)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the [Desktop Entry] group is read, and reading stops at the next group, so action
        // groups' Name and Exec never apply. For a repeated key the first value wins, and Name[xx]
        // is a different key from Name.
        var inMain = false;
        foreach (var line in File.ReadLines(entry))
        {
            var text = line.Trim();
            if (text.StartsWith('['))
            {
                if (inMain) break;
                inMain = text == "[Desktop Entry]";
                continue;
            }
            if (!inMain || text.Length == 0 || text[0] == '#') continue;
            var assign = text.IndexOf('=');
            if (assign > 0) fields.TryAdd(text[..assign].Trim(), text[(assign + 1)..].Trim());
        }
        // NoDisplay and Hidden hide an entry only when they are exactly "true".
        if (fields.GetValueOrDefault("Type") != "Application"
            || fields.GetValueOrDefault("NoDisplay") == "true"
            || fields.GetValueOrDefault("Hidden") == "true"
            || fields.GetValueOrDefault("Name") is not ({ Length: > 0 } name)
            || fields.GetValueOrDefault("Exec") is not ({ Length: > 0 } exec))
            return null;
        var file = Program(exec);
        // Interpreters and runtimes are refused, including any name beginning with python or
        // electron, such as python3.
        if (file == null || !TrafficSettings.IsProgram(file)
                         || Runtimes.Contains(file) || file.StartsWith("python", StringComparison.Ordinal)
                         || file.StartsWith("electron", StringComparison.Ordinal)) return null;
        return (file, name, fields.GetValueOrDefault("Icon"));
    }

    /// <summary>The program a Desktop Entry actually starts - wrappers and runtimes are skipped over.</summary>
    private static string? Program(string exec)
    {
        var words = Words(exec);
        // Skips a leading env and VAR=value words; a word containing '/' counts even with '='.
        // "env LANG=C /usr/bin/foo %U" gives "/usr/bin/foo".
        var at = words.FindIndex(word => Path.GetFileName(word) != "env" && (!word.Contains('=') || word.Contains('/')));
        if (at < 0) return null;
        var command = words[at];
        if (Path.GetFileName(command) == "flatpak")
        {
            // `flatpak run` starts the application's own command, not the helper that merely launches it.
            var option = words.Skip(at).FirstOrDefault(word => word.StartsWith("--command=", StringComparison.Ordinal));
            // "--command=" is 10 characters. "flatpak run --command=gimp org.gimp.GIMP" gives
            // "gimp"; without --command the entry is dropped.
            return option == null ? null : Path.GetFileName(option[10..]);
        }
        // snap launches every snap through one constant helper - the name below that path is the program.
        if (command.StartsWith("/snap/bin/", StringComparison.Ordinal)
            || command.StartsWith("/var/lib/snapd/snap/bin/", StringComparison.Ordinal))
            return Path.GetFileName(command);
        // A bare name is looked up in PATH, folder by folder in order, with a default list when
        // PATH is unset.
        var located = command.Contains('/') ? command
            : (Environment.GetEnvironmentVariable("PATH") ?? "/usr/local/bin:/usr/bin:/bin")
                .Split(':', StringSplitOptions.RemoveEmptyEntries)
                .Select(folder => Path.Combine(folder, command)).FirstOrDefault(File.Exists);
        if (located == null || !File.Exists(located)) return null;
        // Links are followed to the final file, so /usr/bin/foo linking to /opt/foo/foo-bin gives
        // "foo-bin".
        try { located = new FileInfo(located).ResolveLinkTarget(true)?.FullName ?? located; }
        catch (IOException) { }
        return Path.GetFileName(located);
    }

    /// <summary>The Exec command line, as one word per argument - quotes and escapes as the standard says to read them.</summary>
    private static List<string> Words(string exec)
    {
        var words = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;
        // A backslash takes the next character literally and double quotes toggle quoting. Only
        // spaces split words, and field codes such as %U stay as words. "\"/opt/My App/app\" %U"
        // gives ["/opt/My App/app", "%U"].
        for (var i = 0; i < exec.Length; i++)
        {
            var c = exec[i];
            if (c == '\\' && i + 1 < exec.Length) current.Append(exec[++i]);
            else if (c == '"') quoted = !quoted;
            else if (c == ' ' && !quoted)
            {
                if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        if (current.Length > 0) words.Add(current.ToString());
        return words;
    }

    private static Bitmap? Picture(string? icon)
    {
        if (string.IsNullOrEmpty(icon)) return null;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Vendors put the artwork in very different places - Flatpaks hide theirs deep inside their own export folder.
        IEnumerable<string> Themes(string size) => new[]
        {
            "/usr/share/icons/hicolor",
            Path.Combine(home, ".local/share/icons/hicolor"),
            "/var/lib/flatpak/exports/share/icons/hicolor",
            Path.Combine(home, ".local/share/flatpak/exports/share/icons/hicolor")
        }.Select(theme => Path.Combine(theme, size, "apps", icon + ".png"));
        // An absolute Icon is used as is. A name is tried at 64, 48, 128, 256 and 32 pixels across
        // four themes, then in /usr/share/pixmaps.
        var candidates = icon.StartsWith('/')
            ? new[] { icon }
            : new[] { "64x64", "48x48", "128x128", "256x256", "32x32" }.SelectMany(Themes)
                .Append(Path.Combine("/usr/share/pixmaps", icon + ".png")).ToArray();
        foreach (var candidate in candidates)
        {
            // Vector artwork would take a vector renderer - a missing picture is better than a guessed one.
            if (!candidate.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !File.Exists(candidate)) continue;
            try
            {
                using var stream = File.OpenRead(candidate);
                // The first candidate that decodes wins, scaled to 56 pixels wide. One that fails
                // falls through to the next.
                return Bitmap.DecodeToWidth(stream, 56, BitmapInterpolationMode.HighQuality);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { }
        }
        return null;
    }
}
