/*
 * Stores split-tunneling rules as an immutable record. It holds one selection for Except and one
 * for Only, and Mode picks which one is live; Everything turns both off. BuildRequest expands the
 * live selection into a request: catalog bundles become one deduplicated domain list, sites are
 * converted to ASCII, and apps and programs are merged. The JSON converter migrates version 1 data
 * and reads the version 2 shape. Whenever data is unusable, the converter marks the result with
 * Version 0, so loaded settings should pass through Validated, which rejects them with the
 * Unreadable message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Galvanor.Models;

// Per-destination tunnel rules. Exactly one mode owns traffic at a time; each
// mode keeps a separate bundle set, site list and app list while it is inactive.
[JsonConverter(typeof(TrafficSettingsConverter))]
public sealed record TrafficSettings
{
    /// <summary>
    /// Validated accepts only 2. The converter and FromVersion1 set 0 to mark settings that
    /// couldn't be read.
    /// </summary>
    public int Version { get; init; } = 2;
    public TrafficMode Mode { get; init; }
    // Used when Mode=Except. Default: Russian services and websites use regular internet.
    public TrafficSelection Except { get; init; } = new() { Groups = ["russia"] };
    // Used when Mode=Only. Default: social, video and AI tools use the VPN.
    public TrafficSelection Only { get; init; } = new() { Groups = ["social", "video", "ai"] };
    /// <summary>
    /// Null means Everything, which BuildRequest and Summary treat as tunneling off.
    /// </summary>
    public TrafficSelection? Active => Mode == TrafficMode.Everything ? null : this[Mode];
    /// <summary>
    /// Validated enforces these limits, and Apps and Programs share MaximumApps. FromVersion1
    /// truncates migrated sites to MaximumSites.
    /// </summary>
    public const int MaximumGroups = 100, MaximumSites = 200, MaximumApps = 100;
    public const string Unreadable = "Split tunneling settings couldn't be read. Open Settings › Split tunneling and reset them before connecting.";

    /// <summary>
    /// Everything maps to Except here, so use Active for the live selection.
    /// </summary>
    public TrafficSelection this[TrafficMode mode] => mode == TrafficMode.Only ? Only : Except;
    /// <summary>
    /// Everything, or any other value, returns this record unchanged.
    /// </summary>
    public TrafficSettings With(TrafficMode mode, TrafficSelection selection) => mode switch {
        TrafficMode.Except => this with { Except = selection },
        TrafficMode.Only => this with { Only = selection },
        _ => this
    };

    /// <summary>
    /// Throws when bundles are selected but the catalog is null, or when a bundle is unknown or has
    /// no domains. Domains are deduplicated ordinally in first-seen order: bundles [a,b] and [b,c]
    /// give [a,b,c].
    /// </summary>
    public TrafficRequest? BuildRequest(TrafficCatalog? catalog)
    {
        TrafficSelection? selection = Active;
        if (selection is null) return null;
        List<string> domains = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        if (selection.Groups.Length > 0)
        {
            if (catalog is null)
                throw new ServiceException("rules", "Split tunneling bundles couldn't be loaded. Check your connection and try again.");
            foreach (string id in selection.Groups)
            {
                if (catalog.Group(id) is not { Domains: { Length: >0 } } group)
                    throw new ServiceException("rules", "One of your selected split tunneling bundles is unavailable. Open Settings › Split tunneling to review them.");
                foreach (string domain in group.Domains) if (seen.Add(domain)) domains.Add(domain);
            }
        }
        // Mode here is always Except or Only. Sites are not deduplicated here, because Validated
        // already rejects sites whose ASCII forms collide.
        return new(Mode, [.. domains], [.. selection.Sites.Select(site => TrafficSite.Ascii(site))], [.. selection.Apps, .. selection.Programs]);
    }

    /// <summary>
    /// Drops only Apps entries the predicate rejects, in both selections including the inactive
    /// one. Programs, bundles and sites are kept.
    /// </summary>
    public TrafficSettings Pruned(Func<string, bool> installed)
        => this with { Except = Except with { Apps = [.. Except.Apps.Where(installed)] },
                       Only = Only with { Apps = [.. Only.Apps.Where(installed)] } };

    /// <summary>
    /// Accepts 1 to 255 characters with no control characters and no slash or backslash, so a path
    /// never passes.
    /// </summary>
    public static bool IsProgram(string? name)
        => name is { Length: >=1 and <=255 } && !name.Any(c => char.IsControl(c) || c is '/' or '\\');

    /// <summary>
    /// Lists bundle names, or just a bundle count without a catalog, then site and app counts, and
    /// shows the first two items plus "+N". For example, two named bundles, 3 sites and 1 app give
    /// "VPN only for: Social, Video +2".
    /// </summary>
    public string Summary(TrafficCatalog? catalog)
    {
        TrafficSelection? selection = Active;
        if (selection is null) return "Off · Everything uses the VPN";
        // With a catalog, ids it doesn't know are skipped, so a selection made up only of such
        // bundles falls through to the empty-selection text.
        List<string> items = catalog is null
            ? (selection.Groups.Length > 0 ? [selection.Groups.Length == 1 ? "1 bundle" : $"{selection.Groups.Length} bundles"] : [])
            : [.. selection.Groups.Select(id => catalog.Group(id)?.Name).OfType<string>()];
        if (selection.Sites.Length > 0) items.Add(selection.Sites.Length == 1 ? "1 site" : $"{selection.Sites.Length} sites");
        int apps = selection.Apps.Length + selection.Programs.Length;
        if (apps > 0) items.Add(apps == 1 ? "1 app" : $"{apps} apps");
        if (items.Count == 0) return Mode == TrafficMode.Except ? "Everything uses the VPN" : "Nothing uses the VPN";
        string text = string.Join(", ", items.Take(2)) + (items.Count > 2 ? $" +{items.Count - 2}" : "");
        return (Mode == TrafficMode.Except ? "VPN except: " : "VPN only for: ") + text;
    }

    /// <summary>
    /// Returns this unchanged or throws. The null checks cover selections and arrays that the
    /// converter's null-forgiving reads may leave null.
    /// </summary>
    public TrafficSettings Validated()
    {
        if (Version != 2 || !Enum.IsDefined(Mode)) throw new ServiceException("rules", Unreadable);
        foreach (TrafficSelection selection in new[] { Except, Only })
            if (selection?.Groups is null || selection.Sites is null
                || selection.Groups.Length > MaximumGroups || selection.Groups.Distinct().Count() != selection.Groups.Length
                || !selection.Groups.All(TrafficCatalog.IsGroupId) || selection.Sites.Length > MaximumSites
                || selection.Sites.Any(site => TrafficSite.Normalize(site) != site)
                || selection.Sites.Select(TrafficSite.Ascii).Distinct().Count() != selection.Sites.Length
                || selection.Apps is null || selection.Programs is null || selection.Apps.Length + selection.Programs.Length > MaximumApps
                || !selection.Apps.All(IsProgram)
                || !selection.Programs.All(IsProgram)
                || selection.Apps.Concat(selection.Programs).Distinct().Count() != selection.Apps.Length + selection.Programs.Length)
                throw new ServiceException("rules", Unreadable);
        return this;
    }

    /// <summary>
    /// Maps a legacy preset onto the mode it implies: a DefaultVpn preset moves its Direct list to
    /// Except, and any other preset moves its Proxy list to Only. The other mode keeps its default
    /// selection.
    /// </summary>
    internal static TrafficSettings FromVersion1(bool enabled, string? selectedId, (string Id, bool DefaultVpn, string[] Proxy, string[] Direct)[] customs)
    {
        var preset = customs.FirstOrDefault(p => p.Id == selectedId);
        // The default tuple has a null Id when nothing matches. The built-in "russian-bypass" id
        // becomes the default settings; any other unmatched id becomes Version 0.
        if (preset.Id is null) return selectedId == "russian-bypass" ? new() { Mode = enabled ? TrafficMode.Except : TrafficMode.Everything } : new() { Version = 0 };
        TrafficMode stored = preset.DefaultVpn ? TrafficMode.Except : TrafficMode.Only;
        string[] sites = [.. (preset.DefaultVpn ? preset.Direct : preset.Proxy)
            .Select(entry => TrafficSite.Normalize(entry.StartsWith("full:", StringComparison.Ordinal) ? entry[5..] : entry.StartsWith("domain:", StringComparison.Ordinal) ? entry[7..] : entry))
            .OfType<string>().Distinct().Take(MaximumSites)];
        // When disabled, the mode is Everything but the migrated sites are still kept in the mode they
        // belong to.
        return new TrafficSettings { Mode = enabled ? stored : TrafficMode.Everything }
            .With(stored, new() { Sites = sites });
    }
}

/// <summary>
/// Read returns Version 0 instead of throwing on malformed JSON, a missing "version" property or
/// wrong value types.
/// </summary>
internal sealed class TrafficSettingsConverter : JsonConverter<TrafficSettings>
{
    public override TrafficSettings Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            var root = document.RootElement;
            // Version 1 data without a SelectedId falls through to the Stored read, keeps Version
            // 1, and is then rejected by Validated.
            if (root.GetProperty("version").GetInt32() == 1
                && JsonSerializer.Deserialize<Legacy>(root, options) is { SelectedId: not null } old)
                return TrafficSettings.FromVersion1(old.Enabled, old.SelectedId,
                    [.. (old.Customs ?? []).Select(p => (p.Id, p.DefaultVpn, p.Proxy ?? [], p.Direct ?? []))]);
            // Reading and writing through Stored avoids re-entering this converter, which is
            // attached to TrafficSettings itself.
            var stored = JsonSerializer.Deserialize<Stored>(root, options)!;
            return new TrafficSettings { Version = stored.Version, Mode = stored.Mode, Except = stored.Except!, Only = stored.Only! };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or NullReferenceException)
        { return new TrafficSettings { Version = 0 }; }
    }

    public override void Write(Utf8JsonWriter writer, TrafficSettings value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, new Stored(value.Version, value.Mode, value.Except, value.Only), options);
    }

    private sealed record Stored(int Version, TrafficMode Mode, TrafficSelection? Except, TrafficSelection? Only);
    private sealed record LegacyPreset(string Id, bool DefaultVpn, string[]? Proxy, string[]? Direct);
    private sealed record Legacy(bool Enabled, string? SelectedId, LegacyPreset[]? Customs);
}
