/*
 * Immutable records describing a camera, including its identity, streams, device, ownership,
 * access flags and optional nested lists, plus where it sits on a map.
 */
namespace SelraRo.Contracts;

/// <summary>
/// Only the first six values are required; the list-typed members default to null rather than
/// empty, so readers must null-check them.
/// </summary>
public sealed record CameraDescriptor(
    int Id,
    int Channel,
    string Name,
    string Group,
    bool HasMain,
    bool HasSub,
    long DeviceId = 0,
    string DeviceType = "camera",
    string Vendor = "generic",
    IReadOnlyList<StreamProfileDescriptor>? Streams = null,
    long? GroupId = null,
    int SortOrder = 0,
    bool HasPtz = false,
    IReadOnlyList<PtzPresetDescriptor>? PtzPresets = null,
    IReadOnlyList<ArchiveSourceDescriptor>? ArchiveSources = null,
    string DeviceName = "",
    int DeviceSortOrder = 0,
    string OwnerNodeId = "",
    string DeviceHost = "",
    IReadOnlyList<DoorDescriptor>? Doors = null,
    IReadOnlyList<string>? ExternalTreePaths = null,
    MapPlacementDescriptor? MapPlacement = null,
    bool CanViewArchive = true,
    bool CanExportArchive = true);

/// <summary>
/// It declares no members, so any two instances compare equal.
/// </summary>
public sealed record StreamProfileDescriptor;

/// <summary>
/// When omitted, MapId falls back to 1, IconScale to 1.0, and both clipping flags stay off.
/// </summary>
public sealed record MapPlacementDescriptor(
    double Longitude,
    double Latitude,
    double MinZoom,
    double BearingDegrees,
    double FieldOfViewDegrees,
    double RangeMeters,
    long MapId = 1,
    double IconScale = 1.0,
    bool ClipToPolygons = false,
    bool ClipToLines = false);
