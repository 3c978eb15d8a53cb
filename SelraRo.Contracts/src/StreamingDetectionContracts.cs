/*
 * Immutable positional records for per-camera stream state, motion changes and manual recording
 * requests.
 */
using System.Text.Json.Serialization;

namespace SelraRo.Contracts;

public sealed record StreamStateMessage(
    string Type,
    int CameraId,
    StreamQuality Quality,
    string State,
    string? Detail = null);

public sealed record MotionStateMessage(
    string Type,
    int CameraId,
    bool Active,
    DateTimeOffset ChangedUtc,
    string Source);

/// <summary>
/// RequestId here has no default and must be supplied.
/// </summary>
public sealed record SetManualRecordingRequest(
    string Type,
    int CameraId,
    bool Enabled,
    string RequestId);
