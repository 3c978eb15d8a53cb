/*
 * Defines an immutable record for a revision-numbered snapshot of cameras, plus optional groups,
 * maps, access-control devices, license and permission flags.
 */
using System.Collections.Generic;

namespace SelraRo.Contracts;

/// <summary>
/// Only Type, Revision and Cameras are required. Omitted lists stay null rather than empty, and
/// TreeSortMode defaults to "alphabetical".
/// </summary>
public sealed record ConfigurationSnapshotMessage(
    string Type,
    long Revision,
    IReadOnlyList<CameraDescriptor> Cameras,
    IReadOnlyList<CameraGroupDescriptor>? Groups = null,
    string TreeSortMode = "alphabetical",
    MapConfigurationDescriptor? Maps = null,
    IReadOnlyList<AccessControlDeviceDescriptor>? AccessControlDevices = null,
    bool CanCreateViews = true,
    bool CanRebootDevices = false,
    LicenseStatusDescriptor? License = null,
    bool CanControlVideoWalls = false
);
