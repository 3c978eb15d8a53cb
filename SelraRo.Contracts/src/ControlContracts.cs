/*
 * Immutable positional records: a command request aimed at one access-control point, and a state
 * report for such a point.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelraRo.Contracts;

public sealed record AccessControlPointControlRequest(
    string Type,
    long AccessControlDeviceId,
    long PointId,
    string ExternalId,
    string Command,
    string? RequestId = null);

/// <summary>
/// RequestId is optional and defaults to null.
/// </summary>
public sealed record AccessControlPointStateMessage(
    string Type,
    long AccessControlDeviceId,
    long PointId,
    string ExternalId,
    string Mode,
    string PhysicalState,
    DateTimeOffset UpdatedUtc,
    string? RequestId = null);
