/*
 * Carries a camera control command; Speed defaults to 4 and Stop to false, while Preset, Name,
 * RequestId and Region stay null unless supplied.
 */
namespace SelraRo.Contracts;

public sealed record PtzControlRequest(
    string Type,
    int CameraId,
    string Command,
    int Speed = 4,
    bool Stop = false,
    int? Preset = null,
    string? Name = null,
    string? RequestId = null,
    PtzRegionDescriptor? Region = null);

public sealed record PtzRegionDescriptor(
    double StartX,
    double StartY,
    double EndX,
    double EndY);
