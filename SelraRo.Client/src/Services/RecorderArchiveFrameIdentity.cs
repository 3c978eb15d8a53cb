namespace SelraRo.Client.Services;

/// <summary>
/// Exact source identity of a decoded recorder archive frame.
/// </summary>
public readonly record struct RecorderArchiveFrameIdentity(
    Guid SourceEpoch, Guid GopId, int FrameIndex, uint FrameNumber, ushort Clock16,
    DateTimeOffset SourceCalendarSecond, DateTimeOffset EstimatedSourceUtc);
