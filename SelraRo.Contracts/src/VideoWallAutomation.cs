/*
 * Immutable records describing video walls, commands sent to them, per-screen display actions,
 * rules that group actions, and event requests that either name a rule or carry actions inline.
 */
using System.Text.Json.Nodes;

namespace SelraRo.Contracts;

public sealed record VideoWallDescriptor(long Id, string Name, string OwnerNodeId, VideoWallPermission Permission);
public sealed record VideoWallCommand(string Operation, JsonObject? Arguments = null);

/// <summary>
/// Actions that leave these unset use sub quality and a margin of 128.
/// </summary>
public sealed record VideoWallAction(
    string Kind,
    string Screen,
    int? Channel = null,
    int? Hdmi = null,
    string? Text = null,
    string Quality = "sub",
    int[]? Rect = null,
    int Margin = 128);

public sealed record VideoWallRule(
    string Id,
    string Name,
    IReadOnlyList<VideoWallAction> Actions,
    bool AllowOverrides = false);

public sealed record VideoWallEventRequest(
    string EventId,
    string? RuleId = null,
    IReadOnlyList<VideoWallAction>? Actions = null);
