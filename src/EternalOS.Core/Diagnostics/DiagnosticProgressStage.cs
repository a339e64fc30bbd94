/*
 * Names the progress stages a diagnostic can report, numbered 0 to 5, with Queued as the default
 * value.
 */
namespace EternalOS.Core.Diagnostics;

public enum DiagnosticProgressStage
{
    Queued = 0,
    Running = 1,
    Completed = 2,
    Unavailable = 3,
    Failed = 4,
    Cancelled = 5,
}
