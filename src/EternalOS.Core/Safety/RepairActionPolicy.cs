/*
 * Decides per risk level whether an operation may run without asking the user: only ReadOnly may,
 * and confirmation is required in every other case.
 */
namespace EternalOS.Core.Safety;

/// <summary>
/// Centralizes safety decisions for changing or restoring system state.
/// </summary>
public static class RepairActionPolicy
{
    public static bool CanRunAutomatically(RiskLevel riskLevel)
    {
        // Undefined enum values throw instead of defaulting to either answer.
        return riskLevel switch
        {
            RiskLevel.ReadOnly => true,
            RiskLevel.SafeChange => false,
            RiskLevel.SystemChange => false,
            _ => throw new ArgumentOutOfRangeException(
                nameof(riskLevel),
                riskLevel,
                "Unknown risk level.")
        };
    }

    public static bool RequiresExplicitConfirmation(RiskLevel riskLevel)
        => !CanRunAutomatically(riskLevel);
}
