/*
 * Records carry per-device online status, optional error and recorder health, batched into one
 * message tagged by type.
 */
namespace SelraRo.Contracts;

public sealed record DeviceHealthDescriptor(
    long DeviceId,
    bool Online,
    DateTimeOffset CheckedUtc,
    string? Error = null,
    RecorderHealthDescriptor? Recorder = null);

public sealed record DeviceHealthMessage(
    string Type,
    IReadOnlyList<DeviceHealthDescriptor> Devices);
