/*
 * Immutable records describing an access control device and its list of points, each point
 * optionally carrying a map placement.
 */
namespace SelraRo.Contracts;

public sealed record AccessControlPointDescriptor(
    long Id,
    string ExternalId,
    string Name,
    string Mode,
    string PhysicalState,
    MapPlacementDescriptor? MapPlacement = null);

public sealed record AccessControlDeviceDescriptor(
    long Id,
    string Name,
    string Driver,
    string OwnerNodeId,
    IReadOnlyList<AccessControlPointDescriptor> Points);
