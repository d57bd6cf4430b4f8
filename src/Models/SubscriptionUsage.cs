namespace Galvanor.Models;

/// <summary>
/// Quota and expiry parsed from the panel's subscription-userinfo response header
/// (Subscription-Userinfo: upload=&lt;bytes&gt;; download=&lt;bytes&gt;; total=&lt;bytes&gt;; expire=&lt;unix&gt;).
/// Any of the four fields may be absent from the header.
/// </summary>
public sealed record SubscriptionUsage(long Upload, long Download, long Total, DateTimeOffset? Expires);
