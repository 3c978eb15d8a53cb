/*
 * Immutable records describing a video wall and a command addressed to one.
 */
namespace SelraRo.Contracts;

using System.Text.Json.Nodes;

public sealed record VideoWallDescriptor(
    long Id,
    string Name,
    string OwnerNodeId,
    VideoWallPermission Permission);

/// <summary>
/// Arguments default to null, so a command can carry only its operation name.
/// </summary>
public sealed record VideoWallCommand(string Operation, JsonObject? Arguments = null);
