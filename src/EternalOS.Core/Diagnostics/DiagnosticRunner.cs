/*
 * Runs a plan of diagnostic tools concurrently and returns one result per tool in plan order.
 * RunAsync resolves IDs through the registry, then starts one task per tool. Each task waits on a
 * shared semaphore sized by MaximumConcurrency before it checks availability and executes under a
 * linked per-tool timeout. Tool exceptions, timeouts and cancellation become synthetic results
 * instead of propagating, while plan errors throw before any tool starts.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using EternalOS.Core.Safety;

namespace EternalOS.Core.Diagnostics;

public sealed class DiagnosticRunner
{
    private readonly DiagnosticToolRegistry _registry;
    private readonly DiagnosticRunOptions _options;

    /// <summary>
    /// Options are validated once here, so a bad limit fails at construction rather than at the
    /// first run.
    /// </summary>
    public DiagnosticRunner(
        DiagnosticToolRegistry registry,
        DiagnosticRunOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
        _options = options ?? new DiagnosticRunOptions();
        _options.Validate();
    }

    public async Task<ImmutableArray<DiagnosticResult>> RunAsync(
        DiagnosticContext context,
        IReadOnlyList<DiagnosticToolId> toolIds,
        IProgress<DiagnosticProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(toolIds);
        // An empty plan returns an empty array without reporting any progress.
        if (toolIds.Count == 0)
        {
            return [];
        }

        var tools = ResolvePlan(toolIds);
        // Each task writes only its own slot, so results keep plan order whatever order the tools
        // finish in.
        var results = new DiagnosticResult[tools.Length];
        // The semaphore is disposed only after WhenAll finishes, when every task has ended and
        // released any slot it held.
        using var gate = new SemaphoreSlim(_options.MaximumConcurrency);
        var completedCount = 0;
        // Local functions let RunToolAsync read and bump the shared counter, which an async method
        // cannot take by ref.
        int ReadCompleted() => Volatile.Read(ref completedCount);
        int MarkCompleted() => Interlocked.Increment(ref completedCount);
        await Task.WhenAll(tools.Select(async (tool, index) =>
            {
                progress?.Report(new DiagnosticProgress(
                    tool.Descriptor.Id, DiagnosticProgressStage.Queued,
                    Volatile.Read(ref completedCount), tools.Length));
                results[index] = await RunToolAsync(
                    tool, context, gate, progress, ReadCompleted, MarkCompleted,
                    tools.Length, cancellationToken).ConfigureAwait(false);
            }))
            .ConfigureAwait(false);
        return [.. results];
    }

    /// <summary>
    /// Checks the whole plan before anything runs: a null or repeated ID throws ArgumentException,
    /// and an unregistered one throws KeyNotFoundException from GetRequired.
    /// </summary>
    private IDiagnosticTool[] ResolvePlan(IReadOnlyList<DiagnosticToolId> toolIds)
    {
        var seen = new HashSet<DiagnosticToolId>();
        var tools = new IDiagnosticTool[toolIds.Count];
        for (var i = 0; i < toolIds.Count; i++)
        {
            var toolId = toolIds[i] ?? throw new ArgumentException(
                "A diagnostic plan cannot contain null IDs.", nameof(toolIds));
            if (!seen.Add(toolId))
            {
                throw new ArgumentException(
                    $"Diagnostic tool ID '{toolId}' occurs more than once in the plan.",
                    nameof(toolIds));
            }

            tools[i] = _registry.GetRequired(toolId);
        }

        return tools;
    }

    private async Task<DiagnosticResult> RunToolAsync(
        IDiagnosticTool tool,
        DiagnosticContext context,
        SemaphoreSlim gate,
        IProgress<DiagnosticProgress>? progress,
        Func<int> readCompleted,
        Func<int> markCompleted,
        int totalCount,
        CancellationToken cancellationToken)
    {
        // The stopwatch starts before the semaphore wait, so the reported Duration includes queue
        // time, while the timeout set below does not.
        var stopwatch = Stopwatch.StartNew();
        // The finally block uses this flag to avoid releasing a slot that cancellation kept from
        // being acquired.
        var acquired = false;
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            acquired = true;
            progress?.Report(new DiagnosticProgress(
                tool.Descriptor.Id, DiagnosticProgressStage.Running,
                readCompleted(), totalCount));

            // Either caller cancellation or the per-tool timeout stops the tool, and the timer
            // starts only once a slot is held.
            using var toolCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            toolCts.CancelAfter(_options.PerToolTimeout);

            var availability = await tool.CheckAvailabilityAsync(context, toolCts.Token)
                .ConfigureAwait(false);
            if (!availability.CanRun)
            {
                var unavailable = CreateSyntheticResult(
                    tool.Descriptor.Id, DiagnosticStatus.NotApplicable,
                    "diagnostic_tool_unavailable",
                    availability.ReasonResourceKey ?? "Diagnostic_Unavailable",
                    stopwatch.Elapsed);
                // markCompleted returns the incremented count; for example, with three tools the
                // terminal reports carry 1, 2 and 3 in finish order.
                ReportTerminal(progress, unavailable, markCompleted(), totalCount);
                return unavailable;
            }

            var result = await tool.ExecuteAsync(context, toolCts.Token).ConfigureAwait(false);
            // A mismatched ID throws here and is caught below, so it surfaces as a Failed result
            // rather than escaping RunAsync.
            if (result.ToolId != tool.Descriptor.Id)
            {
                throw new InvalidOperationException(
                    "A diagnostic tool returned a mismatched tool ID.");
            }

            result = result with { Duration = stopwatch.Elapsed };
            ReportTerminal(progress, result, markCompleted(), totalCount);
            return result;
        }
        catch (OperationCanceledException)
        {
            // If the caller's token is not cancelled, the cancellation is reported as a timeout,
            // including one raised by the tool itself.
            var code = cancellationToken.IsCancellationRequested
                ? "diagnostic_cancelled"
                : "diagnostic_timeout";
            var cancelled = CreateSyntheticResult(
                tool.Descriptor.Id, DiagnosticStatus.Cancelled, code, code, stopwatch.Elapsed);
            ReportTerminal(progress, cancelled, markCompleted(), totalCount);
            return cancelled;
        }
        catch (Exception)
        {
            var failed = CreateSyntheticResult(
                tool.Descriptor.Id, DiagnosticStatus.Failed,
                "diagnostic_tool_failed", "Diagnostic_ToolFailed", stopwatch.Elapsed);
            ReportTerminal(progress, failed, markCompleted(), totalCount);
            return failed;
        }
        finally
        {
            if (acquired)
            {
                gate.Release();
            }
        }
    }

    private static void ReportTerminal(
        IProgress<DiagnosticProgress>? progress,
        DiagnosticResult result,
        int completedCount,
        int totalCount)
    {
        // Succeeded and Partial both count as Completed, and any status not listed maps to Failed.
        var stage = result.Status switch
        {
            DiagnosticStatus.Succeeded or DiagnosticStatus.Partial => DiagnosticProgressStage.Completed,
            DiagnosticStatus.NotApplicable => DiagnosticProgressStage.Unavailable,
            DiagnosticStatus.Cancelled => DiagnosticProgressStage.Cancelled,
            _ => DiagnosticProgressStage.Failed,
        };
        progress?.Report(new DiagnosticProgress(result.ToolId, stage, completedCount, totalCount));
    }

    /// <summary>
    /// Builds a result with a single error whose boolean flag is true only for Failed status;
    /// Timestamp is the creation time in UTC.
    /// </summary>
    private static DiagnosticResult CreateSyntheticResult(
        DiagnosticToolId toolId,
        DiagnosticStatus status,
        string errorCode,
        string sanitizedMessage,
        TimeSpan duration)
        => new()
        {
            ToolId = toolId,
            Status = status,
            Duration = duration,
            Timestamp = DateTimeOffset.UtcNow,
            PrivacyClassification = PrivacyClassification.SystemMetadata,
            Errors = [new DiagnosticError(errorCode, sanitizedMessage, status == DiagnosticStatus.Failed)],
        };
}
