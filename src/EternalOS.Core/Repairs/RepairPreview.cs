using System.Collections.Immutable;

namespace EternalOS.Core.Repairs;

/// <summary>
/// Describes intended changes without executing any of them.
/// </summary>
/// <param name="Changes">
/// Safe descriptions of the changes that would be made if the repair is executed.
/// </param>
/// <param name="RollbackSupported">
/// Indicates whether automatic rollback is supported for the planned changes.
/// </param>
public sealed record RepairPreview(
    ImmutableArray<RepairChangePreview> Changes,
    bool RollbackSupported);
