/*
 * Outcome of running a repair, with Succeeded (0) as the default value.
 */
namespace EternalOS.Core.Repairs;

public enum RepairExecutionStatus
{
    Succeeded = 0,
    Failed = 1,
    Rejected = 2,
    Cancelled = 3,
}
