/*
 * Defines the immutable reply a workstation receives after login, compared by value because it is
 * a record.
 */
namespace SelraRo.Contracts;

/// <summary>
/// Only the first seven parameters must be supplied; omitted ones default to empty strings, zero,
/// false or null, except CanCreateViews, which defaults to true. CanUseAccessControl is nullable,
/// so a missing value stays distinct from false.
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
    bool CanControlVideoWalls = false,
    bool? CanUseAccessControl = null,
    int RecorderArchiveGopVersion = 0,
    bool RecorderArchiveNativePlayback = false,
    bool RecorderArchivePersistentPlayback = false,
    bool RecorderArchiveFullFrameSession = false);
