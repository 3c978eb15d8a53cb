namespace SelraRo.Contracts;

/// <summary>
/// A camera's recording days over a month window — the set of recorded
/// local calendar dates. DeviceUtcOffsetMinutes lets an offline client
/// re-derive the same day keys locally for segment caches it already holds.
/// </summary>
public sealed record ArchiveCalendarResponse(
    int CameraId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    int DeviceUtcOffsetMinutes,
    IReadOnlyList<DateOnly> RecordedDays);
