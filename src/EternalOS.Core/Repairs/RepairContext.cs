/*
 * Immutable record pairing a session GUID with a request timestamp.
 */
namespace EternalOS.Core.Repairs;

public sealed record RepairContext(
    Guid SessionId,
    DateTimeOffset RequestedAt);
