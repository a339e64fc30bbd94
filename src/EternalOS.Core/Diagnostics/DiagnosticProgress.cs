/*
 * Snapshot of one tool's stage plus completed and total tool counts.
 */
using EternalOS.Core.Safety;

namespace EternalOS.Core.Diagnostics;

public sealed record DiagnosticProgress(
    DiagnosticToolId ToolId,
    DiagnosticProgressStage Stage,
    int CompletedCount,
    int TotalCount);
