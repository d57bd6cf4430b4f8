using System;
using System.Text.Json.Serialization;

namespace Galvanor.Models;

/// <summary>What the user picked on the traffic page.</summary>
public sealed record TrafficSelection
{
    public string[] Groups { get; init; } = [];
    public string[] Sites { get; init; } = [];
    public string[] Apps { get; init; } = [];
    public string[] Programs { get; init; } = [];

    /// <summary>Nothing picked yet.</summary>
    [JsonIgnore]
    public bool IsEmpty => Groups.Length == 0 && Sites.Length == 0 && Apps.Length == 0 && Programs.Length == 0;

    /// <summary>
    /// Compared by content and order, not by array reference. Otherwise an equal selection loaded
    /// again would look changed.
    /// </summary>
    public bool Equals(TrafficSelection? other) => other is not null
        && Groups.SequenceEqual(other.Groups) && Sites.SequenceEqual(other.Sites)
        && Apps.SequenceEqual(other.Apps) && Programs.SequenceEqual(other.Programs);

    /// <summary>
    /// Hashes the joined values, so selections that are equal under Equals hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(string.Join(',', Groups), string.Join(',', Sites), string.Join('/', Apps), string.Join('/', Programs));
}

/// <summary>Which traffic uses the VPN: everything (the default), everything except a selection, or only a selection.</summary>
public enum TrafficMode { Everything, Except, Only }

/// <summary>What reaches the switch: the universal mode, what its route needs, and the finer selection.</summary>
public sealed record TrafficRequest(TrafficMode Mode, string[] Domains, string[] Sites, string[] Apps);
