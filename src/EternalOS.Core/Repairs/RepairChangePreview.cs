namespace EternalOS.Core.Repairs;

/// <summary>
/// Describes a single intended change without executing it.
/// </summary>
/// <param name="LabelResourceKey">
/// The UI resource key for the changed item's localized label.
/// </param>
/// <param name="PreviousValue">
/// A safe machine-readable value captured before execution.
/// </param>
/// <param name="NewValue">
/// A safe machine-readable value proposed for execution.
/// </param>
public sealed record RepairChangePreview(
    string LabelResourceKey,
    string? PreviousValue,
    string? NewValue);
