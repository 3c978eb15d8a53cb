/*
 * Immutable records carrying PTZ control state, device reboot requests and outcomes, and
 * per-camera preset snapshots.
 */
using System.Collections.Generic;

namespace SelraRo.Contracts;

/// <summary>
/// Presets stays null unless the caller supplies a list.
/// </summary>
public sealed record PtzControlStateMessage(
    string Type,
    int CameraId,
    string Command,
    bool Stop,
    string? RequestId = null,
    IReadOnlyList<PtzPresetDescriptor>? Presets = null);

public sealed record DeviceRebootRequest(
    string Type,
    long DeviceId,
    int CameraId,
    string? RequestId = null);

public sealed record DeviceRebootStateMessage(
    string Type,
    long DeviceId,
    bool Accepted,
    string Method,
    string? RequestId = null);

/// <summary>
/// Record equality compares the Presets list by reference, not element by element.
/// </summary>
public sealed record ClusterPtzPresetSnapshot(
    int CameraId,
    IReadOnlyList<PtzPresetDescriptor> Presets);
