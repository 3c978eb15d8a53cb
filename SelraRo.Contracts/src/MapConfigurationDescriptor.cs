/*
 * Groups scheme, portal and label lists; equality compares each list by reference.
 */
namespace SelraRo.Contracts;

public sealed record MapConfigurationDescriptor(
    IReadOnlyList<MapSchemeDescriptor> Schemes,
    IReadOnlyList<MapPortalDescriptor> Portals,
    IReadOnlyList<MapLabelDescriptor> Labels);
