namespace SelraRo.Contracts;

public sealed record DeviceHealthDescriptor(
    long DeviceId,
    bool Online,
    DateTimeOffset CheckedUtc,
    string? Error = null,
    RecorderHealthDescriptor? Recorder = null);

public sealed record RecorderHealthDescriptor(
    string? Vendor,
    string? Model,
    int ReportedDiskCount,
    int HealthyDiskCount,
    IReadOnlyList<RecorderDiskDescriptor> Disks,
    DateTimeOffset CheckedUtc,
    string? Error = null);

public sealed record RecorderDiskDescriptor(
    string Id,
    string Name,
    string Status,
    bool Healthy,
    long? CapacityBytes = null,
    long? FreeBytes = null,
    double? TemperatureCelsius = null,
    string? Type = null);

public sealed record DeviceHealthMessage(
    string Type,
    IReadOnlyList<DeviceHealthDescriptor> Devices);
