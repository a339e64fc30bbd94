/*
 * Turns one microphone probe snapshot into evidence, findings and finally a single diagnosis.
 * MicrophoneDiagnosticTool awaits an IMicrophoneProbe, builds six evidence entries and any number
 * of findings from the snapshot, and marks the result Partial when the probe reported errors.
 * MicrophoneDiagnosisEngine takes such a result and returns the diagnosis for the first rule, in
 * its fixed priority order, whose finding code is present. When no rule matches, it falls back to
 * an unknown diagnosis. Findings cite evidence ids built by BuildEvidence, so the ids in both
 * methods must stay in step.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using EternalOS.Core.Diagnostics;
using EternalOS.Core.Safety;

namespace EternalOS.Windows.Audio;

public interface IMicrophoneProbe
{
    Task<MicrophoneSnapshot> CaptureAsync(CancellationToken cancellationToken);
}

public sealed record AudioCaptureDeviceSnapshot(
    string Id,
    string Name,
    bool IsEnabled,
    bool IsDefault);

public sealed class MicrophoneDiagnosisEngine
{
    /// <summary>
    /// The order of this array is the priority order, and Confirmed rules come before High ones. A
    /// result holding both audio.service_not_running and audio.no_capture_devices is diagnosed as
    /// the stopped service, because that rule is checked first.
    /// </summary>
    private static readonly ImmutableArray<Rule> Rules = ImmutableArray.Create(
        new Rule(
            "audio.microphone_privacy_denied",
            "Diagnosis_MicrophonePrivacyDenied",
            DiagnosisConfidence.Confirmed),
        new Rule(
            "audio.default_capture_disabled",
            "Diagnosis_DefaultMicrophoneDisabled",
            DiagnosisConfidence.Confirmed),
        new Rule(
            "audio.service_not_running",
            "Diagnosis_AudioServiceStopped",
            DiagnosisConfidence.Confirmed),
        new Rule(
            "audio.endpoint_builder_not_running",
            "Diagnosis_EndpointBuilderStopped",
            DiagnosisConfidence.Confirmed),
        new Rule(
            "audio.no_capture_devices",
            "Diagnosis_NoCaptureDevices",
            DiagnosisConfidence.High),
        new Rule(
            "audio.no_default_capture_device",
            "Diagnosis_NoDefaultMicrophone",
            DiagnosisConfidence.High));

    public Diagnosis Diagnose(DiagnosticResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Finding codes are matched only against this tool's codes, so results from any other tool
        // are rejected rather than falling through to the unknown diagnosis.
        if (result.ToolId != MicrophoneDiagnosticTool.ToolId)
        {
            throw new ArgumentException(
                "The result was not produced by the microphone diagnostic tool.",
                nameof(result));
        }

        foreach (Rule rule in Rules)
        {
            // The order of findings in the result does not matter; only rule order does. If
            // several findings share a code, the first one supplies the evidence ids.
            DiagnosticFinding? finding = result.Findings.FirstOrDefault(candidate => candidate.Code == rule.FindingCode);

            if (finding is not null)
            {
                return new Diagnosis(
                    rule.FindingCode,
                    rule.TitleResourceKey,
                    rule.Confidence,
                    finding.EvidenceIds,
                    []);
            }
        }

        // Reached when no finding matches, including an empty findings list. Any status other than
        // Succeeded, such as Partial, selects the Incomplete title. The diagnosis then cites every
        // evidence id in the result.
        return new Diagnosis(
            "audio.microphone_unknown",
            result.Status == DiagnosticStatus.Succeeded
                ? "Diagnosis_MicrophoneUnknown"
                : "Diagnosis_MicrophoneIncomplete",
            DiagnosisConfidence.Unknown,
            [.. result.Evidence.Select(static evidence => evidence.Id)],
            []);
    }

    private sealed record Rule(
        string FindingCode,
        string TitleResourceKey,
        DiagnosisConfidence Confidence);
}

public sealed class MicrophoneDiagnosticTool : IDiagnosticTool
{
    /// <summary>
    /// Diagnose compares against this same static id, so changing it changes which results the
    /// engine accepts.
    /// </summary>
    public static DiagnosticToolId ToolId { get; } = new("audio.microphone_snapshot");

    private readonly IMicrophoneProbe _probe;

    public MicrophoneDiagnosticTool(IMicrophoneProbe probe)
    {
        _probe = probe;

        Descriptor = new DiagnosticToolDescriptor(
            ToolId,
            "Tool_Microphone_Name",
            "Tool_Microphone_Description",
            "audio",
            RiskLevel.ReadOnly);
    }

    public DiagnosticToolDescriptor Descriptor { get; }

    public ValueTask<ToolAvailability> CheckAvailabilityAsync(
        DiagnosticContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // Availability needs OS version 10.0 build 22000 or later. On lower builds the tool
        // reports itself unavailable with a resource key instead of throwing.
        return ValueTask.FromResult(
            OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0)
                ? ToolAvailability.Available
                : new ToolAvailability(false, "Diagnostic_Windows11Required"));
    }

    public async Task<DiagnosticResult> ExecuteAsync(
        DiagnosticContext context,
        CancellationToken cancellationToken)
    {
        // The token is checked only inside the probe call. Evidence and finding construction are
        // synchronous and cannot be cancelled.
        ArgumentNullException.ThrowIfNull(context);

        // Duration covers the probe capture and the evidence and finding construction, up to the
        // point where the initializer reads Elapsed.
        var stopwatch = Stopwatch.StartNew();
        MicrophoneSnapshot snapshot = await _probe
            .CaptureAsync(cancellationToken)
            .ConfigureAwait(false);
        ImmutableArray<DiagnosticEvidence> evidence = BuildEvidence(snapshot);
        ImmutableArray<DiagnosticFinding> findings = BuildFindings(snapshot);

        // Any probe error code makes the status Partial, and each code becomes its own transient
        // DiagnosticError. Findings are still built from whatever the probe did return.
        return new DiagnosticResult
        {
            ToolId = ToolId,
            Status = snapshot.ProbeErrors.IsEmpty
                ? DiagnosticStatus.Succeeded
                : DiagnosticStatus.Partial,
            Evidence = evidence,
            Findings = findings,
            Errors = snapshot.ProbeErrors
                .Select(static code => new DiagnosticError(
                    code,
                    "Diagnostic_ProbePartUnavailable",
                    IsTransient: true))
                .ToImmutableArray(),
            Duration = stopwatch.Elapsed,
            Timestamp = DateTimeOffset.UtcNow,
            PrivacyClassification = PrivacyClassification.SystemMetadata
        };
    }

    private static ImmutableArray<DiagnosticEvidence> BuildEvidence(MicrophoneSnapshot snapshot)
    {
        // The first device flagged IsDefault is the default. With none, the evidence value becomes
        // the literal "None". Counts use the invariant culture, so three devices always give "3".
        AudioCaptureDeviceSnapshot? defaultDevice = snapshot.CaptureDevices
            .FirstOrDefault(device => device.IsDefault);
        var disabledCount = snapshot.CaptureDevices.Count(device => !device.IsEnabled);

        // These ids are the ones cited by BuildFindings and, through the engine, by the diagnosis.
        // Renaming one here requires the same change in BuildFindings.
        return
        [
            new DiagnosticEvidence(
                "audio.microphone.device_count",
                "number",
                "Evidence_MicrophoneDeviceCount",
                snapshot.CaptureDevices.Length.ToString(CultureInfo.InvariantCulture),
                PrivacyClassification.SystemMetadata),
            new DiagnosticEvidence(
                "audio.microphone.default_device",
                "device",
                "Evidence_DefaultMicrophone",
                defaultDevice?.Name ?? "None",
                PrivacyClassification.SystemMetadata),
            new DiagnosticEvidence(
                "audio.microphone.disabled_count",
                "number",
                "Evidence_DisabledMicrophoneCount",
                disabledCount.ToString(CultureInfo.InvariantCulture),
                PrivacyClassification.SystemMetadata),
            new DiagnosticEvidence(
                "audio.service.audiosrv",
                "service_state",
                "Evidence_AudioService",
                snapshot.AudioServiceStatus,
                PrivacyClassification.SystemMetadata),
            new DiagnosticEvidence(
                "audio.service.endpoint_builder",
                "service_state",
                "Evidence_EndpointBuilderService",
                snapshot.AudioEndpointBuilderStatus,
                PrivacyClassification.SystemMetadata),
            new DiagnosticEvidence(
                "audio.microphone.privacy",
                "privacy_state",
                "Evidence_MicrophonePrivacy",
                snapshot.PrivacyState,
                PrivacyClassification.SystemMetadata)
        ];
    }

    /// <summary>
    /// Several findings can be added for one snapshot. The engine, not the order of adding, decides
    /// which of them wins.
    /// </summary>
    private static ImmutableArray<DiagnosticFinding> BuildFindings(MicrophoneSnapshot snapshot)
    {
        ImmutableArray<DiagnosticFinding>.Builder findings =
            ImmutableArray.CreateBuilder<DiagnosticFinding>();

        // An empty device list counts as "no devices" only when the probe did not report
        // "audio_devices_unavailable". A list that could not be read raises no device finding.
        if (!snapshot.ProbeErrors.Contains("audio_devices_unavailable") &&
            snapshot.CaptureDevices.IsEmpty)
        {
            // An empty list with no "audio_devices_unavailable" error gives one Error finding that
            // cites the device count. A devices-unavailable error gives no device finding at all.
            findings.Add(new DiagnosticFinding(
                "audio.no_capture_devices",
                "Finding_NoCaptureDevices",
                FindingSeverity.Error,
                ["audio.microphone.device_count"]));
        }
        else if (!snapshot.CaptureDevices.IsEmpty)
        {
            // Reached only when devices exist. A disabled default device outranks the
            // missing-default case only because a default was found.
            AudioCaptureDeviceSnapshot? defaultDevice = snapshot.CaptureDevices
                .FirstOrDefault(device => device.IsDefault);

            // With devices present but none flagged default, the finding is only a Warning.
            if (defaultDevice is null)
            {
                findings.Add(new DiagnosticFinding(
                    "audio.no_default_capture_device",
                    "Finding_NoDefaultMicrophone",
                    FindingSeverity.Warning,
                    ["audio.microphone.default_device"]));
            }
            else if (!defaultDevice.IsEnabled)
            {
                // Only the default device's enabled state is checked. Disabled non-default devices
                // raise no finding and show up only in the disabled count. This finding cites both
                // the default device and the disabled count.
                findings.Add(new DiagnosticFinding(
                    "audio.default_capture_disabled",
                    "Finding_DefaultMicrophoneDisabled",
                    FindingSeverity.Error,
                    [
                        "audio.microphone.default_device",
                        "audio.microphone.disabled_count"
                    ]));
            }
        }

        // Case-insensitive "Unknown" suppresses the finding, as does "Running". Any other value,
        // such as "Stopped" or "paused", raises an Error finding.
        if (!string.Equals(snapshot.AudioServiceStatus, "Unknown", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(snapshot.AudioServiceStatus, "Running", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding(
                "audio.service_not_running",
                "Finding_AudioServiceStopped",
                FindingSeverity.Error,
                ["audio.service.audiosrv"]));
        }

        // The endpoint builder status follows the same rule as the audio service: only "Unknown"
        // or "Running", in any case, avoid the finding.
        if (!string.Equals(snapshot.AudioEndpointBuilderStatus, "Unknown", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(snapshot.AudioEndpointBuilderStatus, "Running", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding(
                "audio.endpoint_builder_not_running",
                "Finding_EndpointBuilderStopped",
                FindingSeverity.Error,
                ["audio.service.endpoint_builder"]));
        }

        // Only "Denied", in any case, raises this finding. Every other privacy value, including
        // "Unknown", raises nothing.
        if (string.Equals(snapshot.PrivacyState, "Denied", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new DiagnosticFinding(
                "audio.microphone_privacy_denied",
                "Finding_MicrophonePrivacyDenied",
                FindingSeverity.Error,
                ["audio.microphone.privacy"]));
        }

        // The array may be empty. In that case the engine falls back to the unknown diagnosis.
        return findings.ToImmutable();
    }
}
