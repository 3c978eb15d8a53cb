/*
 * Immutable batch pairing a source node identifier with device health descriptors.
 */
namespace SelraRo.Contracts;

public sealed record ClusterDeviceHealthBatch(
    string SourceNodeId,
    IReadOnlyList<DeviceHealthDescriptor> Devices);
