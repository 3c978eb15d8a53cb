/*
 * Immutable positional records with value equality carry archive query results; each response
 * repeats the camera id and the UTC range, and the timeline and calendar responses also carry the
 * device's UTC offset in minutes.
 */
using System;
using System.Collections.Generic;

namespace SelraRo.Contracts;

/// <summary>
/// Only the last five parameters have defaults: Description defaults to an empty string, and the
/// person, key and device fields default to null.
/// </summary>
public sealed record ArchiveEventDescriptor(
    string Id,
    long DoorId,
    string DoorExternalId,
    string DoorName,
    DateTimeOffset TimestampUtc,
    string Type,
    string Title,
    string Description = "",
    string? PersonId = null,
    string? PersonName = null,
    string? KeyNumber = null,
    long? AccessControlDeviceId = null);

public sealed record ArchiveEventsResponse(
    int CameraId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    bool Configured,
    bool Complete,
    IReadOnlyList<ArchiveEventDescriptor> Events);
public sealed record ArchiveTimelineResponse(
    int CameraId,
    string Source,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    int DeviceUtcOffsetMinutes,
    IReadOnlyList<ArchiveSegmentDescriptor> Segments);

public sealed record ArchiveCalendarResponse(
    int CameraId,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    int DeviceUtcOffsetMinutes,
    IReadOnlyList<DateOnly> RecordedDays);
