/*
 * Holds per-installation state as an immutable record that is changed through with-expressions.
 * SignedOut clears account data, and PollDownloads decides whether downloads are due for polling.
 */
using Galvanor.Models;

namespace Galvanor.Services;

public sealed record SavedState {
    /// <summary>
    /// A new state gets fresh random ids and empty traffic rules, with automatic connect switched
    /// on.
    /// </summary>
    public SavedState() {
        InstallationId = Guid.NewGuid().ToString();
        AnalyticsClientId = Guid.NewGuid().ToString();
        TrafficRules = new();
        ConnectAutomatically = true;
    }
    public Session? Session { get; init; }
    public string InstallationId { get; init; }
    public string AnalyticsClientId { get; init; }
    public string? LocationId { get; init; }
    public int AccountConsent { get; init; }
    public int TrafficConsent { get; init; }
    public TrafficSettings TrafficRules { get; init; }
    public bool ConnectAutomatically { get; init; }
    public Account? Account { get; init; }
    public Device[]? Devices { get; init; }
    public SavedSubscription? Subscription { get; init; }
    public string? DeviceId { get; init; }
    /// <summary>
    /// Ids, consents, traffic rules, location and auto-connect survive sign-out.
    /// </summary>
    public SavedState SignedOut() => this with {
        Session = null, Account = null, Devices = null, Subscription = null, DeviceId = null
    };
    /// <summary>
    /// Returns true only if the saved device is in the listed devices. It then follows
    /// Subscription.Due, and a missing subscription counts as due.
    /// </summary>
    public bool PollDownloads(IEnumerable<Device> listed, DateTimeOffset now)
        => DeviceId != null && listed.Any(d => d.Id == DeviceId)
            ? Subscription?.Due(now) ?? true : false;
}
