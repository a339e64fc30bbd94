/*
 * Outcome of a diagnostic run; Succeeded is 0, so it is also the default value of this type.
 */
namespace EternalOS.Core.Diagnostics;

public enum DiagnosticStatus
{
    Succeeded = 0,
    Partial = 1,
    Failed = 2,
    NotApplicable = 3,
    Cancelled = 4,
}
