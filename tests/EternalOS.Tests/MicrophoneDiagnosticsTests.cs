/*
 * Tests the microphone tool, its Windows probe and the diagnosis engine. FixedProbe gives the tool
 * a prepared snapshot, so the RunAsync helper can run the tool directly and pass its result to the
 * engine, checking evidence, errors and the chosen cause together. Two tests run the real Windows
 * probe and expect it to read nothing on the machine running them. The theory checks that when
 * several rules match, the engine reports the highest-priority one.
 */
using System.Collections.Immutable;
using EternalOS.Core.Diagnostics;
using EternalOS.Core.Safety;
using EternalOS.Windows.Audio;

namespace EternalOS.Tests;

/// <summary>
/// A caller's probe that hands back the snapshot it was given.
/// </summary>
internal sealed class FixedProbe(MicrophoneSnapshot snapshot) : IMicrophoneProbe
{
    /// <summary>
    /// The token is unused; the task is already complete.
    /// </summary>
    public Task<MicrophoneSnapshot> CaptureAsync(CancellationToken cancellationToken) => Task.FromResult(snapshot);
}

public sealed class MicrophoneDiagnosticsTests
{
    private static readonly DiagnosticContext Context = new(Guid.NewGuid(), "My microphone is not picked up", "en-US");

    /// <summary>
    /// One enabled default device and one disabled other device, giving 2 devices, 1 disabled and
    /// the default "Headset".
    /// </summary>
    private static readonly ImmutableArray<AudioCaptureDeviceSnapshot> TwoDevices =
    [
        new("id-1", "Headset", IsEnabled: true, IsDefault: true),
        new("id-2", "Webcam", IsEnabled: false, IsDefault: false),
    ];

    /// <summary>
    /// Calls ExecuteAsync directly, bypassing the registry and runner, so no availability check or
    /// timeout applies.
    /// </summary>
    private static async Task<(DiagnosticResult Result, Diagnosis Diagnosis)> RunAsync(MicrophoneSnapshot snapshot)
    {
        var result = await new MicrophoneDiagnosticTool(new FixedProbe(snapshot)).ExecuteAsync(Context, CancellationToken.None);
        return (result, new MicrophoneDiagnosisEngine().Diagnose(result));
    }

    [Fact]
    public async Task RegisteredTool_RunThroughTheRunnerOnThisMachine_IsNotApplicable()
    {
        var registry = new DiagnosticToolRegistry([new MicrophoneDiagnosticTool(new WindowsMicrophoneProbe())]);

        // Through the runner the availability check fails on this machine, so the single result is
        // NotApplicable rather than a run.
        var result = (await new DiagnosticRunner(registry).RunAsync(Context, [MicrophoneDiagnosticTool.ToolId])).Single();
        var diagnosis = new MicrophoneDiagnosisEngine().Diagnose(result);

        Assert.Equal(DiagnosticStatus.NotApplicable, result.Status);
        Assert.Equal("Diagnostic_Windows11Required", result.Errors.Single().SanitizedMessage);
        // A NotApplicable result gets the Incomplete title, the same as a partial run.
        Assert.Equal(("audio.microphone_unknown", "Diagnosis_MicrophoneIncomplete"), (diagnosis.CauseId, diagnosis.TitleResourceKey));
    }

    [Fact]
    public async Task WindowsProbe_OnThisMachine_ReportsEachReadItCannotMake()
    {
        // Every read fails on this machine, and the probe records an error code for each instead
        // of throwing.
        var snapshot = await new WindowsMicrophoneProbe().CaptureAsync(CancellationToken.None);

        Assert.Empty(snapshot.CaptureDevices);
        // A value that could not be read comes back as the string "Unknown".
        Assert.Equal(["Unknown", "Unknown", "Unknown"], [snapshot.AudioServiceStatus, snapshot.AudioEndpointBuilderStatus, snapshot.PrivacyState]);
        // One code per failed read: devices, services, privacy, in that order.
        Assert.Equal<string>(["audio_devices_unavailable", "audio_services_unavailable", "microphone_privacy_unavailable"], snapshot.ProbeErrors);
    }

    [Fact]
    public async Task CleanRun_GivesSixEvidenceItemsAndAnUnknownCause()
    {
        // All healthy values, so no rule matches.
        var (result, diagnosis) = await RunAsync(new MicrophoneSnapshot(TwoDevices, "Running", "running", "Allowed", []));

        Assert.Equal(DiagnosticStatus.Succeeded, result.Status);
        // Six items in this order; values keep the snapshot's strings unchanged, so "running"
        // stays lower case.
        Assert.Equal(
            [
                ("audio.microphone.device_count", "2"),
                ("audio.microphone.default_device", "Headset"),
                ("audio.microphone.disabled_count", "1"),
                ("audio.service.audiosrv", "Running"),
                ("audio.service.endpoint_builder", "running"),
                ("audio.microphone.privacy", "Allowed"),
            ],
            result.Evidence.Select(evidence => (evidence.Id, evidence.Value)));
        Assert.Empty(result.Findings);
        // With no finding the cause is unknown at Unknown confidence, yet the diagnosis still
        // cites all six evidence ids in order.
        Assert.Equal(("audio.microphone_unknown", "Diagnosis_MicrophoneUnknown", DiagnosisConfidence.Unknown), (diagnosis.CauseId, diagnosis.TitleResourceKey, diagnosis.Confidence));
        Assert.Equal(result.Evidence.Select(evidence => evidence.Id), diagnosis.EvidenceIds);
    }

    [Fact]
    public async Task ProbeErrors_MakeThePartialRunIncomplete()
    {
        // Probe errors make the status Partial, not Failed, and each code becomes a transient
        // error.
        var (result, diagnosis) = await RunAsync(new MicrophoneSnapshot(
            [], "Unknown", "Unknown", "Unknown", ["audio_devices_unavailable", "audio_services_unavailable", "microphone_privacy_unavailable"]));

        Assert.Equal(DiagnosticStatus.Partial, result.Status);
        Assert.Equal(
            [("audio_devices_unavailable", true), ("audio_services_unavailable", true), ("microphone_privacy_unavailable", true)],
            result.Errors.Select(error => (error.Code, error.IsTransient)));
        Assert.Empty(result.Findings);
        // The Incomplete title tells a run missing data apart from a clean run.
        Assert.Equal(("audio.microphone_unknown", "Diagnosis_MicrophoneIncomplete"), (diagnosis.CauseId, diagnosis.TitleResourceKey));
    }

    /// <summary>
    /// In rows 1 and 2 the audio service is Stopped, yet the privacy denial and the disabled
    /// default device are reported instead; the disabled-device cause cites two evidence ids.
    /// </summary>
    [Theory]
    [InlineData("ok", "Stopped", "Running", "Denied", "audio.microphone_privacy_denied", DiagnosisConfidence.Confirmed, "audio.microphone.privacy")]
    [InlineData("disabled", "Stopped", "Running", "Allowed", "audio.default_capture_disabled", DiagnosisConfidence.Confirmed, "audio.microphone.default_device,audio.microphone.disabled_count")]
    [InlineData("ok", "Running", "Stopped", "Allowed", "audio.endpoint_builder_not_running", DiagnosisConfidence.Confirmed, "audio.service.endpoint_builder")]
    [InlineData("none", "Running", "Running", "Allowed", "audio.no_capture_devices", DiagnosisConfidence.High, "audio.microphone.device_count")]
    [InlineData("no_default", "Running", "Running", "Allowed", "audio.no_default_capture_device", DiagnosisConfidence.High, "audio.microphone.default_device")]
    public async Task Diagnose_ReportsTheFirstRuleByPriority(
        string devices, string audioService, string endpointBuilder, string privacy, string cause, DiagnosisConfidence confidence, string evidenceIds)
    {
        // "none" falls to the default arm: no devices.
        ImmutableArray<AudioCaptureDeviceSnapshot> captureDevices = devices switch
        {
            "ok" => TwoDevices,
            "disabled" => [new("id-1", "Headset", IsEnabled: false, IsDefault: true)],
            "no_default" => [new("id-1", "Headset", IsEnabled: true, IsDefault: false)],
            _ => [],
        };
        var (_, diagnosis) = await RunAsync(new MicrophoneSnapshot(captureDevices, audioService, endpointBuilder, privacy, []));

        Assert.Equal((cause, confidence), (diagnosis.CauseId, diagnosis.Confidence));
        // Split turns the comma-joined text into ids in cited order.
        Assert.Equal(evidenceIds.Split(','), diagnosis.EvidenceIds);
    }

    [Fact]
    public void Diagnose_RefusesAResultOfAnotherTool()
    {
        // Valid in every field but its tool id.
        var result = new DiagnosticResult
        {
            ToolId = new DiagnosticToolId("disk.health"),
            Status = DiagnosticStatus.Succeeded,
            Duration = TimeSpan.Zero,
            Timestamp = DateTimeOffset.UtcNow,
            PrivacyClassification = PrivacyClassification.SystemMetadata,
        };

        // The engine checks the tool id and throws exactly ArgumentException for another tool's
        // result.
        Assert.Throws<ArgumentException>(() => new MicrophoneDiagnosisEngine().Diagnose(result));
    }
}
