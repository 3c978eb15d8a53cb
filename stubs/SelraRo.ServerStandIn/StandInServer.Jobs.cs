/*
 * Stand-in for the jobs the SelraRo server starts itself or at its administrator's word: the
 * client update it offers at login (--update-package <zip> --update-version <version>: the SHA-256
 * and size come from the file, which GET /api/client-update/package serves), camera and archive
 * previews (drawn by PreviewStandIn; an archive preview only where something was recorded), each
 * camera stream's state at login (live with a video file to serve, error without one), and an
 * HTTP endpoint under /admin that stands in for the server's administrator and that no client
 * calls: it applies a saved view to a monitor that workstations reported, or clears it, pushes the
 * client update, and raises or clears a camera's motion (each camera's last motion state goes to
 * later logins too).
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using SelraRo.Contracts;

namespace SelraRo.ServerStandIn;

public sealed partial class StandInServer
{
    private const string UpdatePath = "/api/client-update/package";
    private readonly ConcurrentDictionary<int, MotionStateMessage> _motion = new();
    private ClientUpdateDescriptor? _update;

    private void MapJobs(WebApplication app)
    {
        if (app.Configuration["update-package"] is { } package)
        {
            var path = Path.GetFullPath(package);
            using (var file = File.OpenRead(path))
                _update = new ClientUpdateDescriptor(
                    app.Configuration["update-version"] ?? throw new ArgumentException("--update-version is missing."),
                    Convert.ToHexString(SHA256.HashData(file)), file.Length, UpdatePath, File.GetLastWriteTimeUtc(path));
            app.MapGet(UpdatePath, (HttpContext context) => Api(context, _ => Results.File(path, "application/zip")));
        }
        app.MapGet("/api/cameras/{id:int}/preview", (HttpContext context, int id) =>
            Api(context, _ => Preview(id, DateTimeOffset.UtcNow, false)));
        app.MapGet("/api/archive/cameras/{id:int}/preview", (HttpContext context, int id, DateTimeOffset atUtc) =>
            Api(context, _ => Preview(id, atUtc, true)));

        app.MapPost("/admin/monitor-view", async (string monitor, long? viewId) =>
        {
            var view = viewId is { } id ? _state.View(id) : null;
            if (viewId is not null && view is null) return Refused($"No saved view {viewId}.");
            bool Reported(Session session) =>
                session.Monitors.Any(item => item.Key.Equals(monitor, StringComparison.OrdinalIgnoreCase));
            if (!_sessions.Values.Any(Reported))
                return Refused($"No workstation reported monitor {monitor}; reported: " +
                    string.Join(", ", _sessions.Values.SelectMany(session => session.Monitors).Select(item => item.Key).Distinct()));
            return await PushAsync(Reported, new WorkstationApplyViewMessage("workstation_apply_view", monitor, true, view));
        });
        app.MapPost("/admin/update-client", async () => _update is null
            ? Refused("The stand-in was started without --update-package.")
            : await PushAsync(_ => true, new WorkstationUpdateClientMessage("workstation_update_client", _update)));
        app.MapPost("/admin/motion", async (int cameraId, bool active) => _state.Camera(cameraId) is null
            ? Refused($"No camera {cameraId}.")
            : await PushAsync(_ => true,
                _motion[cameraId] = new MotionStateMessage("motion_state", cameraId, active, DateTimeOffset.UtcNow, "camera")));
    }

    /// <summary>A camera's picture at a moment; the archive has one only where something was recorded.</summary>
    private IResult Preview(int cameraId, DateTimeOffset atUtc, bool archive)
    {
        var camera = _state.Camera(cameraId);
        if (camera is null ||
            archive && camera.ArchiveSources?.Any(source => _state.IsRecorded(cameraId, source.Key, atUtc)) != true)
            return Results.NotFound();
        return Results.File(PreviewStandIn.Draw(cameraId, atUtc), "image/bmp");
    }

    /// <summary>Each camera stream's state, then each camera's last motion state.</summary>
    private IEnumerable<object> StreamAndMotionStates() =>
        (from camera in _state.Seed.Cameras
         from quality in new[] { StreamQuality.Main, StreamQuality.Sub }
         where quality == StreamQuality.Main ? camera.HasMain : camera.HasSub
         select (object)new StreamStateMessage("stream_state", camera.Id, quality, _video is null ? "error" : "live",
             _video is null ? "У стенда нет видеофайла." : null))
        .Concat(_motion.Values);

    /// <summary>Sends the message to the chosen sessions and answers (in plain text, for curl) how many they were.</summary>
    private async Task<IResult> PushAsync(Func<Session, bool> chosen, object message)
    {
        var sessions = _sessions.Values.Where(chosen).ToArray();
        await BroadcastAsync(session => sessions.Contains(session) ? message : null);
        return Results.Text($"Sent to {sessions.Length} session(s).\n");
    }

    private static IResult Refused(string error) => Results.Text(error + "\n", statusCode: 404);
}
