namespace EternalOS.Core.Repairs;

/// <summary>
/// Describes whether a repair may proceed without changing system state.
/// </summary>
/// <param name="IsSatisfied">
/// Indicates whether the repair precondition is satisfied.
/// </param>
/// <param name="MessageResourceKey">
/// The UI resource key for the outcome's localized user-facing message.
/// </param>
/// <remarks>
/// Treat this as a non-executing check. It must not start services, change
/// settings, modify files or apply repairs.
/// </remarks>
public sealed record RepairPreconditionResult(
    bool IsSatisfied,
    string MessageResourceKey);
