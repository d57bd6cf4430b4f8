/*
 * Pairs a location identifier with its subscription string as an immutable record.
 */
namespace Galvanor.Models;

public sealed record TunnelServer(string LocationId, string Subscription);
