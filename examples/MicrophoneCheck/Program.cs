using EternalOS.Core.Diagnostics;
using EternalOS.Core.Licensing;
using EternalOS.Windows.Audio;

// The caller's part: describe the session, check the tier, run the microphone tool and diagnose.
var context = new DiagnosticContext(
    Guid.NewGuid(),
    args.Length > 0 ? args[0] : "",
    args.Length > 1 ? args[1] : "en-US");

if (!FeatureAccessPolicy.CanUse(ProductTier.Free, EternalOsFeatures.MicrophoneDiagnostics))
{
    Console.WriteLine("Microphone diagnostics are not available on this tier.");
    return;
}

var registry = new DiagnosticToolRegistry([new MicrophoneDiagnosticTool(new WindowsMicrophoneProbe())]);
var results = await new DiagnosticRunner(registry).RunAsync(
    context, [MicrophoneDiagnosticTool.ToolId], new ConsoleProgress());

var engine = new MicrophoneDiagnosisEngine();
foreach (var result in results)
{
    Console.WriteLine($"result: {result.ToolId} {result.Status}");
    foreach (var error in result.Errors)
    {
        Console.WriteLine($"  error: {error.Code} ({error.SanitizedMessage})");
    }

    foreach (var evidence in result.Evidence)
    {
        Console.WriteLine($"  evidence: {evidence.Id} = {evidence.Value}");
    }

    foreach (var finding in result.Findings)
    {
        Console.WriteLine($"  finding: {finding.Code} ({finding.Severity})");
    }

    var diagnosis = engine.Diagnose(result);
    Console.WriteLine(
        $"diagnosis: {diagnosis.CauseId} {diagnosis.TitleResourceKey} {diagnosis.Confidence} " +
        $"[{string.Join(", ", diagnosis.EvidenceIds)}]");
}

/// <summary>
/// Prints each report as it is made; Progress&lt;T&gt; would post them to the thread pool out of order.
/// </summary>
internal sealed class ConsoleProgress : IProgress<DiagnosticProgress>
{
    public void Report(DiagnosticProgress value)
        => Console.WriteLine($"progress: {value.ToolId} {value.Stage} {value.CompletedCount}/{value.TotalCount}");
}
