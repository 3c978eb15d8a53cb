using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelraRo.Contracts;

/// A single step a wall rule performs on a screen.
public sealed record VideoWallAction(
    string Kind,
    string Screen,
    int? Channel = null,
    int? Hdmi = null,
    string? Text = null,
    string Quality = "sub",
    int[]? Rect = null,
    int Margin = 128);

/// Stream quality for a wall rule. Three tiers rather than (res, channel):
/// what the cameras actually offer is a compression-only swing at full
/// resolution and a higher compression swing at lower resolution - the
/// two-swing camera has no separate bitrate control and the old separate
/// knob never did anything (it just left the substream unconfigured).
public enum StreamQuality : byte
{
    /// Full resolution, light compression. Alarms, monitoring, anything -
    /// and what operators actually watch. (On cameras whose main stream is
    /// only the nominal / maximum swing this is that one top swing.)
    Main = 0,
    /// Full resolution, compression-heavier. Operator-facing rarely-viewed
    /// feeds, where the bandwidth saving is worth the extra artifacts.
    Sub = 1,
    /// Lower resolution, compression-heavier. The cheap tier for the data
    /// wall, many simultaneous cameras, or the mobile app's low bandwidth.
    Sub2 = 2,
}

/// A named, ordered sequence of wall actions. Rules are data: events and
/// API keys reference them, so an operator can change what a rule does
/// without editing every caller - and deliberately cannot author new
/// actions through this surface.
public sealed record VideoWallRule(
    string Id,
    string Name,
    IReadOnlyList<VideoWallAction> Actions,
    bool AllowOverrides = false);

/// Apply (or preview) a rule, or raw actions, for an event identity.
public sealed record VideoWallEventRequest(
    string EventId,
    string? RuleId = null,
    IReadOnlyList<VideoWallAction>? Actions = null);

/// A scoped, revocable caller. Only a controller-session user with
/// VideoWall=Edit can mint one; the secret behind it is shown once.
public sealed record VideoWallApiKeyRequest(
    string Name,
    IReadOnlyList<string> Rules,
    bool AllowCustomActions = false);

/// Offline (LAN) access rights - the video-wall control account only.
/// Controller sessions are ungated; these gate only that one password.
public enum VideoWallPermission
{
    None = 0,
    Control = 1,
    Edit = 2,
}

/// Set the wall account's offline (LAN) rights.
public sealed record VideoWallPermissionRequest(int Permission);

/// Credentials for the RTSP relay.
public sealed record VideoWallRelaySettings(string Username, string Password, int Port = 8554);
