using Galvanor.Models;

namespace Galvanor.Services;

/// <summary>
/// What is saved of a downloaded <see cref="Subscription"/>: its content, usage and update
/// interval, together with the time it was fetched.
/// </summary>
public sealed record SavedSubscription(
    SubscriptionLink Link,
    string Content,
    SubscriptionUsage Usage,
    TimeSpan? UpdateInterval,
    DateTimeOffset FetchedAt
)
{
    /// <summary>
    /// FetchedAt is stamped in UTC when the snapshot is built, and Due measures age from this
    /// moment. Building a new snapshot from the same download restarts its refresh clock.
    /// </summary>
    public static SavedSubscription From(SubscriptionLink link, Subscription downloaded) =>
        new(link, downloaded.Content, downloaded.Usage, downloaded.UpdateInterval, DateTimeOffset.UtcNow);

    /// <summary>Rebuilds the Subscription, with its locations parsed again from the content.</summary>
    public Subscription Restore() =>
        new(Content, Subscription.ParseLocations(Content), Usage, UpdateInterval);

    /// <summary>Whether the saved snapshot is due for another fetch, measured from when it was
    /// fetched. A fetch time in the future counts as due.</summary>
    public bool Due(DateTimeOffset now) =>
        now - FetchedAt is var age && (age < TimeSpan.Zero ||
            age >= new Subscription(Content, Array.Empty<Location>(), Usage, UpdateInterval).RefreshAfter(Link));
}
