/*
 * Tests the diagnostic runner, the tool registry and the diagnostic context against the rules they
 * must keep. TestTool is a tool whose availability, execution and risk level each test supplies,
 * and it records whether availability was ever checked, so a test can prove a bad plan throws
 * before any tool starts. RecordingProgress keeps every progress report in a thread-safe queue for
 * checking after the run. Each runner test builds a registry, runs a plan of tool ids, then
 * compares results, statuses, error codes and reports with what is expected.
 */
using System.Collections.Concurrent;
using EternalOS.Core.Diagnostics;
using EternalOS.Core.Safety;

namespace EternalOS.Tests;

/// <summary>
/// A caller's tool: its availability and execution are whatever the test hands in.
/// </summary>
internal sealed class TestTool(
    string id,
    Func<DiagnosticContext, CancellationToken, Task<DiagnosticResult>>? execute = null,
    ToolAvailability? availability = null,
    RiskLevel riskLevel = RiskLevel.ReadOnly) : IDiagnosticTool
{
    /// <summary>
    /// The risk level defaults to ReadOnly; the registry tests show a SafeChange tool is refused,
    /// so every test that only registers a tool keeps the default.
    /// </summary>
    public DiagnosticToolDescriptor Descriptor { get; } =
        new(new DiagnosticToolId(id), "Tool_Name", "Tool_Description", "test", riskLevel);

    /// <summary>
    /// Set only inside CheckAvailabilityAsync, so it stays false when the runner rejects a plan
    /// before asking any tool whether it is available.
    /// </summary>
    public bool Started { get; private set; }

    public ValueTask<ToolAvailability> CheckAvailabilityAsync(DiagnosticContext context, CancellationToken cancellationToken)
    {
        Started = true;
        // With no availability given the tool reports Available; the "unavailable" tool passes
        // false with a reason key, which the runner turns into a NotApplicable result.
        return ValueTask.FromResult(availability ?? ToolAvailability.Available);
    }

    /// <summary>
    /// With no delegate the tool returns a succeeding result under its own id; a delegate can
    /// instead throw, wait on the token or return a result labelled with another tool's id.
    /// </summary>
    public Task<DiagnosticResult> ExecuteAsync(DiagnosticContext context, CancellationToken cancellationToken)
        => execute?.Invoke(context, cancellationToken) ?? Task.FromResult(ResultFor(Descriptor.Id.Value));

    /// <summary>
    /// Duration is one day, far above any real run, so the check that the "ok" result lasted under
    /// a minute shows the runner sets the duration from its own measurement.
    /// </summary>
    public static DiagnosticResult ResultFor(string id) => new()
    {
        ToolId = new DiagnosticToolId(id),
        Status = DiagnosticStatus.Succeeded,
        Duration = TimeSpan.FromDays(1),
        Timestamp = DateTimeOffset.UtcNow,
        PrivacyClassification = PrivacyClassification.SystemMetadata,
    };
}

/// <summary>
/// Keeps every report in the order it was made.
/// </summary>
internal sealed class RecordingProgress : IProgress<DiagnosticProgress>
{
    /// <summary>
    /// A concurrent queue because tools running at once may report together; it keeps reports in
    /// enqueue order.
    /// </summary>
    public ConcurrentQueue<DiagnosticProgress> Reports { get; } = new();

    public void Report(DiagnosticProgress value) => Reports.Enqueue(value);
}

public sealed class DiagnosticRunnerTests
{
    /// <summary>
    /// Shared by the runner tests; its values pass the context checks tested below: non-empty
    /// session, query within 2000 characters, non-blank locale.
    /// </summary>
    private static readonly DiagnosticContext Context = new(Guid.NewGuid(), "My PC is slow", "en-US");

    /// <summary>
    /// Keeps the given order, e.g. Plan("a", "b") gives ids a then b, and the runner must return
    /// results in that order.
    /// </summary>
    private static DiagnosticToolId[] Plan(params string[] ids) => [.. ids.Select(id => new DiagnosticToolId(id))];

    [Fact]
    public async Task RunAsync_GivesOneResultPerToolInPlanOrder()
    {
        // Five tools, one per outcome: success, unavailable, exception, a result carrying another
        // tool's id, and a wait that ends only when its token is cancelled.
        var registry = new DiagnosticToolRegistry(
        [
            new TestTool("ok"),
            new TestTool("unavailable", availability: new ToolAvailability(false, "Reason_Key")),
            new TestTool("throws", (_, _) => throw new InvalidOperationException()),
            new TestTool("foreign", (_, _) => Task.FromResult(TestTool.ResultFor("ok"))),
            new TestTool("slow", async (_, token) =>
            {
                await Task.Delay(Timeout.Infinite, token);
                return TestTool.ResultFor("slow");
            }),
        ]);
        var progress = new RecordingProgress();
        // A limit of 16 lets all five start together, and the 200 ms timeout is what ends the
        // "slow" tool's endless delay through its token.
        var runner = new DiagnosticRunner(
            registry, new DiagnosticRunOptions { MaximumConcurrency = 16, PerToolTimeout = TimeSpan.FromMilliseconds(200) });

        // The plan order differs from registration order, so the assertions show results follow
        // the plan, not the registry.
        var plan = Plan("slow", "ok", "unavailable", "throws", "foreign");

        var results = await runner.RunAsync(Context, plan, progress);

        // Every result carries its planned id, even "foreign", whose own result claimed to be
        // "ok".
        Assert.Equal(plan, results.Select(result => result.ToolId));
        // The timed-out tool counts as Cancelled, and returning another tool's id counts as Failed
        // just like throwing.
        Assert.Equal(
            [DiagnosticStatus.Cancelled, DiagnosticStatus.Succeeded, DiagnosticStatus.NotApplicable, DiagnosticStatus.Failed, DiagnosticStatus.Failed],
            results.Select(result => result.Status));
        // The successful tool has no error, so FirstOrDefault gives null; a timeout is
        // "diagnostic_timeout", unlike the "diagnostic_cancelled" a caller's cancellation gives
        // below.
        Assert.Equal(
            ["diagnostic_timeout", null, "diagnostic_tool_unavailable", "diagnostic_tool_failed", "diagnostic_tool_failed"],
            results.Select(result => result.Errors.FirstOrDefault()?.Code));
        // The unavailable tool's reason key becomes its error's sanitized message.
        Assert.Equal("Reason_Key", results[2].Errors[0].SanitizedMessage);
        Assert.True(results[1].Duration < TimeSpan.FromMinutes(1));

        var reports = progress.Reports.ToArray();
        // Whatever order tools finish in, each tool's first two reports are Queued then Running.
        foreach (var id in plan)
        {
            Assert.Equal(
                [DiagnosticProgressStage.Queued, DiagnosticProgressStage.Running],
                reports.Where(report => report.ToolId == id).Take(2).Select(report => report.Stage));
        }

        // Relies on every terminal stage sorting after Running in the enum; Single below then
        // proves each tool gets exactly one terminal report.
        var terminal = reports.Where(report => report.Stage > DiagnosticProgressStage.Running).ToArray();
        Assert.Equal(
            [DiagnosticProgressStage.Cancelled, DiagnosticProgressStage.Completed, DiagnosticProgressStage.Unavailable, DiagnosticProgressStage.Failed, DiagnosticProgressStage.Failed],
            plan.Select(id => terminal.Single(report => report.ToolId == id).Stage));
        // Each terminal report raises CompletedCount by one, so the counts are 1 to 5; they are
        // sorted because finishing order is not fixed.
        Assert.Equal([1, 2, 3, 4, 5], terminal.Select(report => report.CompletedCount).Order());
        // TotalCount is the plan length, 5, on every report including Queued ones.
        Assert.All(reports, report => Assert.Equal(5, report.TotalCount));
    }

    [Fact]
    public async Task RunAsync_CallerCancellation_IsReportedAsCancelled()
    {
        using var cancellation = new CancellationTokenSource();
        var registry = new DiagnosticToolRegistry([new TestTool("waits", async (_, token) =>
        {
            // The tool cancels the caller's source from inside its own run, so its later wait on
            // the token it was handed can only end if that token follows the caller's.
            await cancellation.CancelAsync();
            await Task.Delay(Timeout.Infinite, token);
            return TestTool.ResultFor("waits");
        })]);

        // Progress may be null.
        var results = await new DiagnosticRunner(registry).RunAsync(Context, Plan("waits"), null, cancellation.Token);

        Assert.Equal(DiagnosticStatus.Cancelled, results.Single().Status);
        // Same Cancelled status as a timeout, but a distinct error code.
        Assert.Equal("diagnostic_cancelled", results.Single().Errors.Single().Code);
    }

    [Fact]
    public async Task RunAsync_RunsNoMoreToolsAtOnceThanAllowed()
    {
        var running = 0;
        // Peak of running, updated under the same lock as running so no increment is lost between
        // tools.
        var highest = 0;
        var counter = new object();
        async Task<DiagnosticResult> Execute(string id)
        {
            lock (counter)
            {
                highest = Math.Max(highest, ++running);
            }

            // The 50 ms wait keeps each tool busy long enough for the others to overlap if the
            // runner allowed it.
            await Task.Delay(50);
            lock (counter)
            {
                running--;
            }

            return TestTool.ResultFor(id);
        }

        string[] ids = ["a", "b", "c", "d", "e"];
        var registry = new DiagnosticToolRegistry(ids.Select(id => new TestTool(id, (_, _) => Execute(id))));

        var results = await new DiagnosticRunner(registry, new DiagnosticRunOptions { MaximumConcurrency = 2 })
            .RunAsync(Context, Plan(ids));

        Assert.All(results, result => Assert.Equal(DiagnosticStatus.Succeeded, result.Status));
        // Exactly 2: the limit is never exceeded, and with five overlapping tools the limit is
        // also reached.
        Assert.Equal(2, highest);
    }

    [Fact]
    public async Task RunAsync_EmptyPlan_ReturnsAtOnceWithoutReports()
    {
        var progress = new RecordingProgress();

        // An empty plan gives no results and no reports, even with a tool registered.
        var results = await new DiagnosticRunner(new DiagnosticToolRegistry([new TestTool("ok")])).RunAsync(Context, [], progress);

        Assert.Empty(results);
        Assert.Empty(progress.Reports);
    }

    [Theory]
    [InlineData("duplicate", typeof(ArgumentException))]
    [InlineData("unregistered", typeof(KeyNotFoundException))]
    [InlineData("null", typeof(ArgumentException))]
    public async Task RunAsync_BadPlan_ThrowsBeforeAnyToolStarts(string kind, Type expected)
    {
        var tool = new TestTool("ok");
        // The default arm covers the "null" row: a plan whose second id is null.
        DiagnosticToolId[] plan = kind switch
        {
            "duplicate" => Plan("ok", "ok"),
            "unregistered" => Plan("ok", "missing"),
            _ => [new DiagnosticToolId("ok"), null!],
        };

        // ThrowsAsync with a Type demands that exact type, so a null id must raise
        // ArgumentException itself and an unknown id the same KeyNotFoundException as GetRequired.
        await Assert.ThrowsAsync(expected, () => new DiagnosticRunner(new DiagnosticToolRegistry([tool])).RunAsync(Context, plan));
        // Still false although "ok" comes first, so the whole plan is checked before any tool is
        // asked for availability.
        Assert.False(tool.Started);
    }

    /// <summary>
    /// Each row sits just past a bound: concurrency 0 or 17 where 16 is accepted, a zero timeout,
    /// and 300 001 ms, one millisecond over five minutes.
    /// </summary>
    [Theory]
    [InlineData(0, 1000)]
    [InlineData(17, 1000)]
    [InlineData(1, 0)]
    [InlineData(16, 300_001)]
    public void Constructor_OptionsOutOfRange_Throw(int concurrency, int timeoutMilliseconds)
    {
        var options = new DiagnosticRunOptions
        {
            MaximumConcurrency = concurrency,
            PerToolTimeout = TimeSpan.FromMilliseconds(timeoutMilliseconds),
        };

        // An empty registry is accepted, so only the options can cause the throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => new DiagnosticRunner(new DiagnosticToolRegistry([]), options));
    }
}

public sealed class DiagnosticToolRegistryTests
{
    [Fact]
    public void Registry_FindsRegisteredToolsAndRefusesUnknownIds()
    {
        var tool = new TestTool("ok");
        var registry = new DiagnosticToolRegistry([tool]);

        // GetRequired hands back the registered instance itself.
        Assert.Same(tool, registry.GetRequired(new DiagnosticToolId("ok")));
        Assert.True(registry.TryGet(new DiagnosticToolId("ok"), out var found));
        Assert.Same(tool, found);
        // Unknown ids: TryGet returns false, while GetRequired throws KeyNotFoundException.
        Assert.False(registry.TryGet(new DiagnosticToolId("missing"), out _));
        Assert.Throws<KeyNotFoundException>(() => registry.GetRequired(new DiagnosticToolId("missing")));
    }

    [Theory]
    [InlineData(RiskLevel.SafeChange, "other")]
    [InlineData(RiskLevel.ReadOnly, "ok")]
    public void Registry_RefusesChangingToolsAndDuplicateIds(RiskLevel riskLevel, string secondId)
    {
        // First row: distinct ids but the second tool is SafeChange; second row: both ReadOnly but
        // the id "ok" repeats. Both raise exactly ArgumentException.
        Assert.Throws<ArgumentException>(() => new DiagnosticToolRegistry(
            [new TestTool("ok"), new TestTool(secondId, riskLevel: riskLevel)]));
    }
}

public sealed class DiagnosticContextTests
{
    [Fact]
    public void Context_AcceptsAQueryOfTheMaximumLength()
    {
        // 2000 characters is the longest query accepted; the 2001 row below is refused.
        var context = new DiagnosticContext(Guid.NewGuid(), new string('a', 2000), "en-US");

        Assert.Equal(2000, context.UserQuery.Length);
    }

    [Theory]
    [InlineData(false, 2001, "en-US", typeof(ArgumentOutOfRangeException), "userQuery")]
    [InlineData(false, 0, "en-US", typeof(ArgumentException), "userQuery")]
    [InlineData(true, 10, "en-US", typeof(ArgumentException), "sessionId")]
    [InlineData(false, 10, " ", typeof(ArgumentException), "locale")]
    public void Context_RefusesBadValues(bool emptySession, int queryLength, string locale, Type expected, string parameter)
    {
        // A queryLength of 0 builds a single space, a whitespace-only query.
        var error = Assert.Throws(expected, () => new DiagnosticContext(
            emptySession ? Guid.Empty : Guid.NewGuid(),
            queryLength == 0 ? " " : new string('a', queryLength),
            locale));

        // The cast holds for every row, since ArgumentOutOfRangeException derives from
        // ArgumentException; ParamName names the refused argument.
        Assert.Equal(parameter, ((ArgumentException)error).ParamName);
    }
}
