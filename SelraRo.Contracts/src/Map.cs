/*
 * Immutable records describing map schemes with asset size and hash details, portals referencing a
 * source and target map, and text labels positioned by longitude and latitude.
 */
namespace SelraRo.Contracts;

public sealed record MapSchemeDescriptor(
    long Id,
    string Name,
    bool IsRoot,
    int SortOrder,
    string AssetVersion,
    string AssetSha256,
    long AssetBytes,
    double DoorMinZoom = 18d);

public sealed record MapPortalDescriptor(
    long Id,
    long MapId,
    long TargetMapId,
    string Name,
    double Longitude,
    double Latitude);

public sealed record MapLabelDescriptor(
    long Id,
    long MapId,
    string Text,
    double Longitude,
    double Latitude,
    double MinZoom = 15d);
