using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Galvanor.Models;

/// <summary>
/// A login response: either a challenge still to be confirmed, or the tokens of a session.
/// </summary>
public sealed record Registration(
    string? ChallengeId, string? AccessToken, string? RefreshToken, int ExpiresIn)
{
    /// <summary>
    /// Needs both tokens; a response carrying only one gives no session. Nothing stops both this
    /// and Challenge from being non-null, and they share ExpiresIn.
    /// </summary>
    [JsonIgnore]
    public Session? Session => AccessToken is not null && RefreshToken is not null
        ? new Session(AccessToken, RefreshToken, ExpiresIn)
        : null;

    [JsonIgnore]
    public Challenge? Challenge => ChallengeId is not null
        ? new Challenge(ChallengeId, ExpiresIn)
        : null;
}

public sealed record Entitlement(
    string Status,
    DateTimeOffset ExpiresAt,
    string? ProductId,
    string? Store,
    string? Source = null)
{
    /// <summary>Expiry dates from this point on read as "never ends".</summary>
    public static readonly DateTimeOffset OpenEndedFrom = new(2099, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Re-evaluated against the current UTC clock on every read, so an entitlement stops being
    /// usable once its expiry passes. The status match is exact and case-sensitive.
    /// </summary>
    [JsonIgnore]
    public bool Usable => Status == "active" && ExpiresAt > DateTimeOffset.UtcNow;

    /// <summary>Whether this entitlement reads as a current plan in the account UI.</summary>
    [JsonIgnore]
    public bool ShowsCurrentPlan => Source == "store" || Store is not null
        ? Status is "active" or "renewal_pending" && ExpiresAt != default
        : Usable;

    /// <summary>
    /// Store-backed or expired entitlements never count as granted.
    /// </summary>
    [JsonIgnore]
    public bool Granted => Usable && Source == "grant";

    /// <summary>
    /// Whether the expiry lies at or past <see cref="OpenEndedFrom"/>.
    /// </summary>
    [JsonIgnore]
    public bool OpenEnded => ExpiresAt >= OpenEndedFrom;
}

public sealed record Account(
    string Id,
    string? Email,
    Entitlement Entitlement,
    int DeviceLimit,
    string[]? LinkedProviders = null)
{
    /// <summary>
    /// A null provider list reads as not linked; names match exactly.
    /// </summary>
    [JsonIgnore] public bool AppleLinked => LinkedProviders?.Contains("apple") == true;
    [JsonIgnore] public bool GoogleLinked => LinkedProviders?.Contains("google") == true;
}

public sealed record Device(
    string Id, string? Name, string? Platform, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Unknown platform strings pass through unchanged, and null stays null.
    /// </summary>
    [JsonIgnore]
    public string? PlatformName => Platform switch
    {
        "ios" => "iOS",
        "macos" => "macOS",
        "android" => "Android",
        "windows" => "Windows",
        "linux" => "Linux",
        _ => Platform,
    };

    [JsonIgnore]
    public FluentIconSymbol PlatformIcon => FluentIcons.ForDevicePlatform(Platform);
}

public sealed record DeviceList(Device[] Devices);

/// <summary>
/// A location as the API describes it.
/// </summary>
public sealed record Location(string? Id, string? Name, string? CountryCode)
{
    public string? FlagPath => FlagCatalog.Asset(CountryCode, Name);
}

public sealed record SubscriptionLink(string Url, int RefreshSeconds);
