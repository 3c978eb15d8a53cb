/*
 * Immutable snapshot of a camera's recording state, with its reason and change time.
 */
namespace SelraRo.Contracts;

public sealed record RecordingStateMessage(
    string Type,
    int CameraId,
    bool ManualActive,
    bool IsRecording,
    string Reason,
    DateTimeOffset ChangedUtc,
    string? RequestId = null);
