namespace Galvanor.Services;

/// <summary>
/// One element of the tunnel event journal. Id is the cursor the client keeps.
/// </summary>
public sealed record TunnelEvent(long Id, string State, string? Code = null);
