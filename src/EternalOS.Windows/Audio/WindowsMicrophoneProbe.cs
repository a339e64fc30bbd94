/*
 * Builds a microphone snapshot in three separate steps: it enumerates capture devices through
 * WinRT, reads the Audiosrv and AudioEndpointBuilder service states, and maps the current user's
 * microphone consent registry value. If a step throws, its fields keep their defaults and a short
 * error code is added, so one failure does not fail the whole probe. Cancellation is rethrown, and
 * it is checked between steps.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ServiceProcess = System.ServiceProcess;
using WindowsDevices = Windows.Devices;
using WindowsMedia = Windows.Media;

namespace EternalOS.Windows.Audio;

public sealed class WindowsMicrophoneProbe : IMicrophoneProbe
{
	private const string MicrophoneConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

	public async Task<MicrophoneSnapshot> CaptureAsync(CancellationToken cancellationToken)
	{
		var errors = ImmutableArray.CreateBuilder<string>();
		var devices = ImmutableArray<AudioCaptureDeviceSnapshot>.Empty;
		// Defaults of "Unknown" and an empty device list keep the snapshot complete when a step
		// fails.
		var audioServiceStatus = "Unknown";
		var endpointBuilderStatus = "Unknown";
		var privacyState = "Unknown";

		try
		{
			devices = await ReadCaptureDevicesAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Rethrown so that cancellation is not recorded as audio_devices_unavailable by the
			// catch-all below.
			throw;
		}
		catch (Exception)
		{
			errors.Add("audio_devices_unavailable");
		}

		cancellationToken.ThrowIfCancellationRequested();

		try
		{
			audioServiceStatus = ReadServiceStatus("Audiosrv");
			// Both services share one try, so if Audiosrv throws, AudioEndpointBuilder also stays
			// "Unknown".
			endpointBuilderStatus = ReadServiceStatus("AudioEndpointBuilder");
		}
		catch (Exception)
		{
			errors.Add("audio_services_unavailable");
		}

		cancellationToken.ThrowIfCancellationRequested();

		try
		{
			privacyState = ReadPrivacyState();
		}
		catch (Exception)
		{
			errors.Add("microphone_privacy_unavailable");
		}

		return new MicrophoneSnapshot(
			devices,
			audioServiceStatus,
			endpointBuilderStatus,
			privacyState,
			errors.ToImmutable());
	}

	private static async Task<ImmutableArray<AudioCaptureDeviceSnapshot>> ReadCaptureDevicesAsync(
		CancellationToken cancellationToken)
	{
		// WinRT activation needs COM: on another host it fails and leaves a finalizer that ends the
		// process at the next collection, so the read is refused before any WinRT type is touched.
		if (!OperatingSystem.IsWindows())
		{
			throw new PlatformNotSupportedException("Audio capture devices can only be read on Windows.");
		}

		// The default id is read first so that each enumerated device can be flagged by a
		// case-insensitive id comparison.
		var defaultId = WindowsMedia.Devices.MediaDevice.GetDefaultAudioCaptureId(
			WindowsMedia.Devices.AudioDeviceRole.Default);
		var devices = await WindowsDevices.Enumeration.DeviceInformation
			.FindAllAsync(WindowsDevices.Enumeration.DeviceClass.AudioCapture)
			.AsTask(cancellationToken)
			.ConfigureAwait(false);
		// A device with a blank or whitespace name gets a placeholder label.
		return [.. devices.Select(device => new AudioCaptureDeviceSnapshot(
			device.Id,
			string.IsNullOrWhiteSpace(device.Name) ? "Unnamed input device" : device.Name,
			device.IsEnabled,
			string.Equals(device.Id, defaultId, StringComparison.OrdinalIgnoreCase)))];
	}

	private static string ReadServiceStatus(string serviceName)
	{
		using var controller = new ServiceProcess.ServiceController(serviceName);
		controller.Refresh();
		return controller.Status.ToString();
	}

	private static string ReadPrivacyState()
	{
		using var key = Registry.CurrentUser.OpenSubKey(MicrophoneConsentKey, writable: false);
		var value = key?.GetValue("Value") as string;
		// The value is upper-cased so "allow" and "Allow" both map to Allowed. A missing key,
		// missing value, non-string value or empty string gives NotConfigured, and any other text
		// gives Unknown.
		return value?.ToUpperInvariant() switch
		{
			"ALLOW" or "FORCEALLOW" => "Allowed",
			"DENY" or "FORCEDENY" => "Denied",
			"PROMPT" => "Prompt",
			"" or null => "NotConfigured",
			_ => "Unknown"
		};
	}
}
