/*
 * Defines an immutable positional record that bundles session, media, version, license and
 * permission fields into one message, with value-based equality from the record type.
 */
namespace SelraRo.Contracts;

/// <summary>
/// Only the first seven parameters are required. Omitted ones fall back to empty strings, zero or
/// null, while CanCreateViews defaults to true and CanRebootDevices and CanControlVideoWalls
/// default to false.
/// </summary>
public sealed record AuthenticatedMessage(
    string Type,
    int ProtocolVersion,
    string SessionId,
    string DisplayName,
    long ConfigurationRevision,
    string MediaToken,
    int MediaPort,
    string ClusterId = "",
    string NodeId = "",
    string ServerVersion = "",
    string MinimumClientVersion = "",
    ClientUpdateDescriptor? ClientUpdate = null,
    long WorkstationNumber = 0,
    bool IsAdministrator = false,
    string ClientIpAddress = "",
    bool CanCreateViews = true,
    bool CanRebootDevices = false,
    LicenseStatusDescriptor? License = null,
    bool CanControlVideoWalls = false
);
