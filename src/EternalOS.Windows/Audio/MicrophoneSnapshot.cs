/*
 * Immutable result of one microphone probe, with device, service, consent and error fields.
 */
using System.Collections.Immutable;

namespace EternalOS.Windows.Audio;

public sealed record MicrophoneSnapshot(
	ImmutableArray<AudioCaptureDeviceSnapshot> CaptureDevices,
	string AudioServiceStatus,
	string AudioEndpointBuilderStatus,
	string PrivacyState,
	ImmutableArray<string> ProbeErrors);
