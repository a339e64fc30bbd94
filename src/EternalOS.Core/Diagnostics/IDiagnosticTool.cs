/*
 * Contract for a diagnostic tool: it exposes a descriptor, checks against a context whether it can
 * run, and runs with that context and a cancellation token to produce a result.
 */
namespace EternalOS.Core.Diagnostics;

public interface IDiagnosticTool
{
    DiagnosticToolDescriptor Descriptor { get; }

    ValueTask<ToolAvailability> CheckAvailabilityAsync(DiagnosticContext context, CancellationToken cancellationToken);

    Task<DiagnosticResult> ExecuteAsync(DiagnosticContext context, CancellationToken cancellationToken);
}
