/*
 * Stand-in for the SelraRo server's endpoints: the WebSocket control channel at /ws (login first,
 * then requests answered with their RequestId and state pushes to the other sessions), the HTTP
 * API the client calls with Bearer <media token> (archive timeline, calendar and events, video
 * walls), and the live and archive media URLs, which carry the token in their query and serve the
 * video file given on the command line (404 without one, or where nothing was recorded). The
 * archive export (ExportAsync) names one file per recorded hour of the range and sends the whole
 * video file as each of them. Previews, the client update and the administrator's endpoint are in
 * StandInServer.Jobs.cs, map packages in MapStandIn.cs.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using SelraRo.Contracts;

namespace SelraRo.ServerStandIn;

public sealed partial class StandInServer
{
    private readonly StandInState _state;
    private readonly string? _video;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    private StandInServer(StandInState state, string? video) => (_state, _video) = (state, video);

    /// <summary>Options go to ASP.NET Core (--urls ...); a bare argument names the video file.</summary>
    public static WebApplication Create(string[] args)
    {
        var options = new List<string>();
        string? video = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) { video = Path.GetFullPath(args[i]); continue; }
            options.Add(args[i]);
            if (!args[i].Contains('=') && i + 1 < args.Length) options.Add(args[++i]);
        }
        var app = WebApplication.CreateBuilder(options.ToArray()).Build();
        new StandInServer(StandInState.Load(Path.Combine(AppContext.BaseDirectory, "standin.json")), video).Map(app);
        return app;
    }

    private void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/ws", RunSessionAsync);
        app.MapGet("/api/archive/cameras/{id:int}/timeline",
            (HttpContext context, int id, DateTimeOffset fromUtc, DateTimeOffset toUtc, string source) =>
                Api(context, _ => _state.Timeline(id, fromUtc, toUtc, source)));
        app.MapGet("/api/archive/cameras/{id:int}/calendar",
            (HttpContext context, int id, DateTimeOffset fromUtc, DateTimeOffset toUtc, string source) =>
                Api(context, _ => _state.Calendar(id, fromUtc, toUtc, source)));
        app.MapGet("/api/archive/cameras/{id:int}/events",
            (HttpContext context, int id, DateTimeOffset fromUtc, DateTimeOffset toUtc) =>
                Api(context, _ => _state.Events(id, fromUtc, toUtc)));
        app.MapGet("/api/archive/cameras/{id:int}/export",
            (HttpContext context, int id, DateTimeOffset fromUtc, DateTimeOffset toUtc, string source, string format) =>
                ExportAsync(context, id, fromUtc, toUtc, source, format));
        app.MapGet("/api/video-walls", (HttpContext context) =>
            Api(context, user => WallRights(user).Walls.Select(wall => wall.Descriptor(_state.Seed.NodeId)).ToArray()));
        app.MapPost("/api/video-walls/{id:long}/command", (HttpContext context, long id, VideoWallCommand command) =>
            Api(context, user => (WallRights(user).Walls.FirstOrDefault(wall => wall.Id == id)
                    ?? throw new StandInError("wall_not_found", "Видеостена не найдена."))
                .Apply(command.Operation, command.Arguments)));
        app.MapGet("/api/maps/{id:long}/package", (HttpContext context, long id, string version) =>
            Api(context, _ => Results.File(_state.Maps.Package(id, version), "application/zip")));
        app.MapGet("/media/live/{id:int}", (int id, string? token) => Media(token, id, null));
        app.MapGet("/media/archive/{id:int}", (int id, string? token, DateTimeOffset startUtc, string source) =>
            Media(token, id, (source, startUtc)));
        MapJobs(app);
    }

    private StandInState WallRights(StandInUser user) => user.CanControlVideoWalls
        ? _state : throw new StandInError("forbidden", "Нет права управлять видеостенами.");

    /// <summary>Answers for the session whose media token the Bearer header carries (JSON, unless the answer is a result).</summary>
    private IResult Api(HttpContext context, Func<StandInUser, object> answer)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_sessions.TryGetValue(header[7..], out var session))
            return Results.Json(new { error = "Нет действующего входа." }, FlightProtocol.Json, statusCode: 401);
        try { return answer(session.User) switch { IResult result => result, var value => Results.Json(value, FlightProtocol.Json) }; }
        catch (StandInError error)
        {
            return Results.Json(new { error = error.Message }, FlightProtocol.Json,
                statusCode: error.Code == "forbidden" ? 403 : error.Code.EndsWith("not_found", StringComparison.Ordinal) ? 404 : 400);
        }
    }

    private IResult Media(string? token, int cameraId, (string Source, DateTimeOffset At)? archive)
    {
        if (token is null || !_sessions.ContainsKey(token)) return Results.Unauthorized();
        if (_video is null || _state.Camera(cameraId) is null ||
            archive is { } requested && !_state.IsRecorded(cameraId, requested.Source, requested.At))
            return Results.NotFound();
        return Results.File(_video, new FileExtensionContentTypeProvider().TryGetContentType(_video, out var type)
            ? type : "application/octet-stream", enableRangeProcessing: true);
    }

    /// <summary>
    /// The export as ArchiveExportProtocol frames it: manifest.json in the first response, then each
    /// file of the manifest as zip parts of the video file (up to 1 MiB each); 0 ends every response
    /// and -1 the stream. Without a video file it answers 404, as media does.
    /// </summary>
    private async Task ExportAsync(HttpContext context, int cameraId, DateTimeOffset fromUtc, DateTimeOffset toUtc,
        string source, string format)
    {
        IReadOnlyList<ArchiveExportPartDescriptor>? parts = null;
        var refusal = Api(context, _ => parts = format != ArchiveExportProtocol.Format
            ? throw new StandInError("invalid_request", $"Формат экспорта «{format}» не поддерживается.")
            : _state.ExportParts(cameraId, fromUtc, toUtc, source, Path.GetExtension(_video ?? ""),
                _video is null ? 0 : new FileInfo(_video).Length));
        if (parts is null || _video is null)
        {
            await (parts is null ? refusal : Results.NotFound()).ExecuteAsync(context);
            return;
        }
        context.Response.ContentType = ArchiveExportProtocol.ContentType;
        var body = context.Response.Body;
        await WritePartAsync(body, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(
            new ArchiveExportManifest(ArchiveExportProtocol.Version, parts), FlightProtocol.Json));
        await WriteLengthAsync(body, ArchiveExportProtocol.EndPartFrame);
        var buffer = new byte[1024 * 1024];
        foreach (var part in parts)
        {
            await using var video = File.OpenRead(_video);
            for (int read; (read = await video.ReadAsync(buffer, context.RequestAborted)) > 0;)
                await WritePartAsync(body, part.FileName, buffer.AsMemory(0, read));
            await WriteLengthAsync(body, ArchiveExportProtocol.EndPartFrame);
        }
        await WriteLengthAsync(body, ArchiveExportProtocol.EndExportFrame);
    }

    /// <summary>One zip part: its length, then a zip archive holding the one entry.</summary>
    private static async Task WritePartAsync(Stream body, string entryName, ReadOnlyMemory<byte> content)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        await using (var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest).Open())
            await entry.WriteAsync(content);
        await WriteLengthAsync(body, (int)zip.Length);
        await body.WriteAsync(zip.GetBuffer().AsMemory(0, (int)zip.Length));
    }

    private static async Task WriteLengthAsync(Stream body, int length)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, length);
        await body.WriteAsync(bytes);
    }

    private async Task RunSessionAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        Session? session = null;
        try
        {
            while (await ReceiveAsync(socket, context.RequestAborted) is { } request)
            {
                if (session is not null) await HandleAsync(session, request);
                else if ((session = await LoginAsync(socket, request, context)) is null) break;
            }
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or JsonException) { }
        finally
        {
            if (session is not null) _sessions.TryRemove(session.MediaToken, out _);
        }
    }

    /// <summary>The first message must log in; the session then gets its state pushes.</summary>
    private async Task<Session?> LoginAsync(WebSocket socket, IncomingMessage request, HttpContext context)
    {
        var user = request.Type == "login" ? _state.Authenticate(request.Username, request.Password) : null;
        if (user is null)
        {
            await SendAsync(socket, new ErrorMessage("error", "invalid_credentials", "Неверное имя пользователя или пароль.", request.RequestId));
            return null;
        }
        var session = new Session(socket, user, RandomNumberGenerator.GetHexString(32, lowercase: true));
        _sessions[session.MediaToken] = session;
        var seed = _state.Seed;
        var configuration = _state.Configuration(user);
        await session.SendAsync(new AuthenticatedMessage("authenticated", FlightProtocol.Version, Guid.NewGuid().ToString("N"),
            user.DisplayName, configuration.Revision, session.MediaToken, context.Connection.LocalPort, seed.ClusterId, seed.NodeId,
            FlightProtocol.ProductVersion, ClientUpdate: _update, IsAdministrator: user.IsAdministrator,
            ClientIpAddress: context.Connection.RemoteIpAddress?.ToString() ?? "", CanCreateViews: user.CanCreateViews,
            CanRebootDevices: user.CanRebootDevices, License: configuration.License,
            CanControlVideoWalls: user.CanControlVideoWalls, CanUseAccessControl: user.CanUseAccessControl));
        await session.SendAsync(configuration);
        await session.SendAsync(new ClusterTopologyMessage("cluster_topology", seed.ClusterId, seed.NodeId, 1,
            [new ClusterNodeDescriptor(seed.NodeId, seed.NodeName, $"{context.Request.Scheme}://{context.Request.Host}",
                context.Connection.LocalPort, true, "online", FlightProtocol.ProductVersion, FlightProtocol.Version,
                FlightProtocol.ConfigurationSchemaVersion, DateTimeOffset.UtcNow)], "", ""));
        await session.SendAsync(_state.Health());
        foreach (var state in _state.RecordingStates()) await session.SendAsync(state);
        foreach (var state in StreamAndMotionStates()) await session.SendAsync(state);
        return session;
    }

    private async Task HandleAsync(Session session, IncomingMessage request)
    {
        var user = session.User;
        var requestId = request.RequestId ?? "";
        try
        {
            switch (request.Type)
            {
                case "ping":
                    await session.SendAsync(new PongMessage("pong", request.Timestamp, session.MediaToken));
                    break;
                case "get_views":
                    await session.SendAsync(_state.Views(user, requestId));
                    break;
                case "save_view":
                    _state.SaveView(user, request.View ?? throw new StandInError("invalid_request", "Нет описания вида."));
                    await ViewsChangedAsync(session, requestId);
                    break;
                case "mutate_view":
                    _state.MutateView(user, request);
                    await ViewsChangedAsync(session, requestId);
                    break;
                case "ptz_control":
                    var (ptz, presetsChanged) = _state.Ptz(request);
                    await session.SendAsync(ptz);
                    if (presetsChanged) await BroadcastAsync(other => _state.Configuration(other.User));
                    break;
                case "door_control":
                    await session.SendAsync(_state.Door(user, request));
                    break;
                case "access_control_point_control":
                    var point = _state.AccessPoint(user, request);
                    await session.SendAsync(point);
                    await BroadcastAsync(other => other.AccessControlSubscribed ? point with { RequestId = null } : null);
                    break;
                case "access_journal":
                    await session.SendAsync(_state.Journal.Answer(user, request));
                    break;
                case "access_control_subscription":
                    session.AccessControlSubscribed = request.Enabled && user.CanUseAccessControl;
                    break;
                case "device_reboot":
                    await session.SendAsync(_state.Reboot(user, request));
                    break;
                case "set_manual_recording":
                    var recording = _state.SetManualRecording(request.CameraId, request.Enabled, requestId);
                    await session.SendAsync(recording);
                    await BroadcastAsync(_ => recording with { RequestId = null });
                    break;
                case "workstation_state":
                    session.Monitors = request.Monitors ?? []; // kept for the administrator's workstation commands
                    break;
                default:
                    throw new StandInError("unknown_request", $"Неизвестный запрос «{request.Type}».");
            }
        }
        catch (StandInError error)
        {
            await session.SendAsync(new ErrorMessage("error", error.Code, error.Message, request.RequestId));
        }
    }

    /// <summary>The caller gets its answer; every other session its own user's lists.</summary>
    private async Task ViewsChangedAsync(Session session, string requestId)
    {
        await session.SendAsync(_state.Views(session.User, requestId));
        await BroadcastAsync(other => other == session ? null : _state.Views(other.User, ""));
    }

    private Task BroadcastAsync(Func<Session, object?> message) =>
        Task.WhenAll(_sessions.Values.Select(async session =>
        {
            if (message(session) is not { } push) return;
            try { await session.SendAsync(push); }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
        }));

    private static async Task<IncomingMessage?> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return JsonSerializer.Deserialize<IncomingMessage>(message.ToArray(), FlightProtocol.Json);
        }
    }

    private sealed class Session(WebSocket socket, StandInUser user, string mediaToken)
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        public StandInUser User => user;
        public string MediaToken => mediaToken;
        public bool AccessControlSubscribed { get; set; }
        public IReadOnlyList<WorkstationMonitorDescriptor> Monitors { get; set; } = [];

        public async Task SendAsync(object message)
        {
            await _sendGate.WaitAsync();
            try { await StandInServer.SendAsync(socket, message); }
            finally { _sendGate.Release(); }
        }
    }

    private static Task SendAsync(WebSocket socket, object message) => socket.SendAsync(
        JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), FlightProtocol.Json),
        WebSocketMessageType.Text, true, CancellationToken.None);
}
