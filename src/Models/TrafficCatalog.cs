/*
 * Models a traffic-group catalog, caches it as a JSON file on disk, and normalizes site input to a
 * host name. Decode is the single validation gate: LoadCached passes cached file text through it,
 * and SaveCached writes only text that Decode accepts. TrafficSite.Normalize strips URL parts down
 * to a bare host, then relies on Ascii for the final host checks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvanor.Models;

/// <summary>
/// Provider-neutral category row.
/// </summary>
public sealed record TrafficCategory(string Id, string Name, string Emoji);

/// <summary>
/// Revision of a traffic catalog.
/// </summary>
public sealed record TrafficCatalogVersion(string Revision);

/// <summary>
/// One user-facing traffic group.
/// </summary>
public sealed record TrafficGroup(
    string Id, string Name, string Emoji,
    string Category, string Subcategory,
    string[] Services, string[] Domains)
{
    /// <summary>
    /// Kept out of serialized output; a blank Emoji falls back to a fixed globe emoji.
    /// </summary>
    [JsonIgnore]
    public string DisplayEmoji => !string.IsNullOrWhiteSpace(Emoji) ? Emoji : "\U0001F310";
}

/// <summary>
/// The provider-neutral traffic-group taxonomy.
/// </summary>
public sealed record TrafficCatalog(string Revision, TrafficCategory[] Categories, TrafficGroup[] Groups)
{
    /// <summary>
    /// Returns null when no group matches; Decode guarantees unique ids, so there is at most one
    /// match.
    /// </summary>
    public TrafficGroup Group(string id) => Groups.FirstOrDefault(g => g.Id == id);

    /// <summary>Stable-id rule: 1-32 characters of a-z, 0-9 or '-'.</summary>
    public static bool IsGroupId(string id) =>
        id != null && id.Length is >= 1 and <= 32 &&
        id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>Decodes a saved copy; null when malformed or fail-closed (duplicate/invalid ids).</summary>
    public static TrafficCatalog Decode(string json)
    {
        // Oversized text returns null before any parsing is attempted.
        if (json.Length > 2_000_000) return null;
        try
        {
            var c = JsonSerializer.Deserialize<TrafficCatalog>(json, Wire.Json);
            // Rejects the whole catalog on any bad group. For example, two groups with id "video"
            // give a Distinct count of 1 against a Length of 2, so the result is null. Categories
            // are not checked.
            return c is not null && !string.IsNullOrEmpty(c.Revision) &&
                   c.Groups is { Length: > 0 } &&
                   c.Groups.Select(g => g.Id).Distinct().Count() == c.Groups.Length &&
                   c.Groups.All(g => IsGroupId(g.Id) && !string.IsNullOrEmpty(g.Name) &&
                                     g.Services is not null && g.Domains is { Length: > 0 })
                ? c : null;
        }
        catch (JsonException)
        {
            // Only JSON errors are mapped to null; other exceptions propagate to the caller.
            return null;
        }
    }

    public static string DefaultCachePath()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Galvanor VPN", "traffic-groups.json");
        var cacheHome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        // XDG_CACHE_HOME is used only when it is set and fully qualified; a relative value falls
        // back to ~/.cache.
        var cacheDir = !string.IsNullOrEmpty(cacheHome) && Path.IsPathFullyQualified(cacheHome)
            ? cacheHome
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
        return Path.Combine(cacheDir, "galvanor-vpn", "traffic-groups.json");
    }

    public static TrafficCatalog LoadCached(string path = null)
    {
        try
        {
            var file = path ?? DefaultCachePath();
            // A missing file yields null, and read failures are absorbed by the catch below.
            return File.Exists(file) ? Decode(File.ReadAllText(file)) : null;
        }
        catch
        {
            return null; // an unreadable cache never blocks startup
        }
    }

    public static TrafficCatalog SaveCached(string json, string path = null)
    {
        // Validating first means rejected text never replaces an existing cache.
        var decoded = Decode(json);
        if (decoded is null) return null;
        try
        {
            var file = path ?? DefaultCachePath();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The unique temp file sits beside the target, so Move with overwrite replaces it in a
            // single step.
            var temp = file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, json);
            File.Move(temp, file, true); // same-directory replacement
        }
        catch
        {
            // Best effort: the decoded catalog is still returned.
        }
        return decoded;
    }
}

/// <summary>
/// The one shared site normalization. Invalid or overlong input is null.
/// </summary>
public static class TrafficSite
{
    public static string Normalize(string input)
    {
        var site = input.Trim().ToLowerInvariant();
        var scheme = site.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) site = site[(scheme + 3)..];
        var cut = site.IndexOfAny(new[] { '/', '?', '#' });
        if (cut >= 0) site = site[..cut];
        var authority = site.LastIndexOf('@');
        if (authority >= 0) site = site[(authority + 1)..];
        var port = site.LastIndexOf(':');
        // A port is stripped only when digits follow the last colon; "host:" keeps its colon,
        // which Ascii then rejects.
        if (port >= 0 && port < site.Length - 1 && site[(port + 1)..].All(char.IsAsciiDigit))
            site = site[..port];
        if (site.EndsWith('.')) site = site[..^1];
        if (site.StartsWith("www.", StringComparison.Ordinal)) site = site[4..];
        // Ascii only validates here; the returned value is the pre-IDN text, not the punycode
        // form.
        return Ascii(site) is not null ? site : null;
    }

    /// <summary>Lowercase ASCII host validation.</summary>
    public static string Ascii(string site)
    {
        // Characters belonging to URL syntax or wildcards are rejected before IDN mapping.
        if (site.Length == 0 || site.Any(c => char.IsWhiteSpace(c) || "/:@?#*%\\[]".IndexOf(c) >= 0))
            return null;
        string ascii;
        try
        {
            // GetAscii converts non-ASCII labels to punycode; STD3 rules make invalid characters
            // throw ArgumentException.
            ascii = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(site).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return null;
        }
        return ascii.Length <= 253 && ascii.Any(c => c is >= 'a' and <= 'z') &&
               ascii.Split('.').All(label => label.Length is >= 1 and <= 63 &&
                                             !label.StartsWith('-') && !label.EndsWith('-') &&
                                             label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
            ? ascii
            : null;
    }
}
