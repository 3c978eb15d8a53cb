/*
 * Stand-in for the SelraRo surveillance server, which cannot be had here. It serves what the
 * operator client's ServerConnection and HardwareWallClient ask of it: the WebSocket control
 * channel at /ws, the archive and video-wall HTTP API and the media URLs, from in-memory state
 * seeded by standin.json. Start: dotnet run --project stubs/SelraRo.ServerStandIn --
 * --urls http://127.0.0.1:5080 [--update-package <zip> --update-version <version>] [video file];
 * the video file is served for every camera's live and archive stream, and media answers 404
 * without it; the package is offered as the client update (StandInServer.Jobs.cs).
 */
SelraRo.ServerStandIn.StandInServer.Create(args).Run();
