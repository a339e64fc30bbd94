using EternalOS.Core.Safety;

namespace EternalOS.Core.Repairs;

/// <summary>
/// Describes a repair before preview, confirmation or execution.
/// </summary>
public sealed record RepairActionDescriptor
{
    /// <param name="id">
    /// The repair action ID used for parsing, execution and audit logs.
    /// </param>
    /// <param name="nameResourceKey">
    /// The UI resource key for the repair's localized display name.
    /// </param>
    /// <param name="descriptionResourceKey">
    /// The UI resource key for the repair's localized description.
    /// </param>
    /// <param name="riskLevel">
    /// The expected risk classification of the repair.
    /// </param>
    /// <param name="requiresElevation">
    /// Indicates whether Windows administrator privileges are required.
    /// </param>
    /// <param name="requiresConfirmation">
    /// Indicates whether the caller must show the user a preview and obtain confirmation.
    /// </param>
    /// <param name="canRollback">
    /// Indicates whether the action provides automatic rollback support.
    /// </param>
    public RepairActionDescriptor(
        RepairActionId id,
        string nameResourceKey,
        string descriptionResourceKey,
        RiskLevel riskLevel,
        bool requiresElevation,
        bool requiresConfirmation,
        bool canRollback)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(nameResourceKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptionResourceKey);

        // ReadOnly is the only level that RepairActionPolicy lets run automatically, so a
        // descriptor can never hold it.
        if (riskLevel == RiskLevel.ReadOnly)
        {
            throw new ArgumentException(
                "A repair action must change state and cannot be read-only.",
                nameof(riskLevel));
        }

        // Casting an undefined integer to RiskLevel would slip past the ReadOnly check, so it is
        // rejected here and no descriptor holds a level the policy switch cannot handle.
        if (!Enum.IsDefined(riskLevel))
        {
            throw new ArgumentOutOfRangeException(
                nameof(riskLevel),
                riskLevel,
                "Unknown risk level.");
        }

        // The flag stays a parameter, but false always throws, so every constructed descriptor
        // reports RequiresConfirmation as true.
        if (!requiresConfirmation)
        {
            throw new ArgumentException(
                "Every repair action requires explicit confirmation.",
                nameof(requiresConfirmation));
        }

        // Properties are assigned only after every check passes, so no partly valid descriptor can
        // exist.
        Id = id;
        NameResourceKey = nameResourceKey;
        DescriptionResourceKey = descriptionResourceKey;
        RiskLevel = riskLevel;
        RequiresElevation = requiresElevation;
        RequiresConfirmation = requiresConfirmation;
        CanRollback = canRollback;
    }

    public RepairActionId Id { get; }

    public string NameResourceKey { get; }

    public string DescriptionResourceKey { get; }

    public RiskLevel RiskLevel { get; }

    public bool RequiresElevation { get; }

    public bool RequiresConfirmation { get; }

    public bool CanRollback { get; }
}
