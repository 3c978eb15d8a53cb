/*
 * Immutable value-compared records describing door commands, door state updates and access-control
 * subscription toggles.
 */
namespace SelraRo.Contracts;

/// <summary>
/// Command defaults to "open" and RequestId to null when omitted.
/// </summary>
public sealed record DoorControlRequest(
    string Type,
    long DoorId,
    string? RequestId = null,
    string Command = "open");

public sealed record DoorControlStateMessage(
    string Type,
    long DoorId,
    string State,
    string? RequestId = null);

public sealed record AccessControlSubscriptionRequest(
    string Type,
    bool Enabled);
