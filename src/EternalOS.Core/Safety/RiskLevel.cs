/*
 * Grades the risk of an action, from ReadOnly (0) to SystemChange (2).
 */
namespace EternalOS.Core.Safety;

public enum RiskLevel
{
    ReadOnly = 0,
    SafeChange = 1,
    SystemChange = 2,
}
