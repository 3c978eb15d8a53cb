/*
 * Builds one decoder session for a playback slot: an archive slot gets a decoder for a fixed
 * archive stream URI, and a live slot gets a decoder that reconnects by itself. The decoder's
 * events are wired back to the slot. Packet, frame and telemetry data are stored in the session at
 * once. Every UI reaction is posted to the dispatcher and first checks that the slot is still
 * current. It then checks which role the session holds in the slot (prefetch, speed handover,
 * pending or active), so a session that has been replaced cannot change the cell. Archive slots
 * also get failure and end handlers that drop, promote or recover sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Client.Models;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
namespace SelraRo.Client;
public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Each nullable argument overrides the matching slot value for this session only.
    /// pauseAfterFirstFrame and updateStatus only decide whether the decoder pauses and whether the
    /// cell's loading labels are set at the end.
    /// </summary>
    private DecoderSession CreateDecoderSession(
        PlaybackSlot slot,
        StreamQuality quality,
        DateTimeOffset? archiveStartUtc = null,
        DateTimeOffset? archiveEndUtc = null,
        bool pauseAfterFirstFrame = false,
        double? archiveSpeed = null,
        int? archiveDirection = null,
        bool updateStatus = true)
    {
        // Any argument that is null falls back to the slot's own value. For example, archiveSpeed
        // null with slot.ArchiveSpeed 4 gives 4, and that same value goes into both the stream URI
        // and mediaPlaybackRate.
        var sessionStartUtc = archiveStartUtc ?? slot.ArchiveStartUtc;
        var sessionEndUtc = archiveEndUtc ?? slot.ArchiveEndUtc;
        var sessionArchiveSpeed = archiveSpeed ?? slot.ArchiveSpeed;
        var sessionArchiveDirection = archiveDirection ?? slot.ArchiveDirection;
        // An archive decoder gets a URI built once and does not reconnect. A live decoder gets a
        // delegate that builds its URI, reconnects on failure, discards buffered frames until the
        // live edge and is fixed at rate 0, direction 1. Buffered-archive options are only created
        // when UseBufferedRecorderArchive allows them for this slot.
        var decoder = slot.IsArchive
            ? new LibAvVideoDecoder(
                slot.CameraId,
                quality,
                _connection.BuildArchiveStreamUri(
                    slot.CameraId,
                    sessionStartUtc,
                    sessionEndUtc,
                    sessionArchiveSpeed,
                    sessionArchiveDirection,
                    slot.Cell.ArchiveSourceKey),
                reconnectOnFailure: false,
                discardBufferedFramesUntilLiveEdge: false,
                mediaPlaybackRate: sessionArchiveSpeed,
                mediaPlaybackDirection: sessionArchiveDirection,
                pauseAfterFirstFrame: pauseAfterFirstFrame,
                bufferedArchive: UseBufferedRecorderArchive(slot)
                    ? CreateBufferedArchiveOptions(slot, sessionStartUtc, sessionArchiveDirection)
                    : null)
            : new LibAvVideoDecoder(
                slot.CameraId,
                quality,
                () => _connection.BuildMediaUri(slot.CameraId, quality),
                reconnectOnFailure: true,
                discardBufferedFramesUntilLiveEdge: true,
                mediaPlaybackRate: 0,
                mediaPlaybackDirection: 1,
                pauseAfterFirstFrame: false);
        decoder.PresentationFramesPerSecond = ResolvePresentationFramesPerSecond(slot.Cell);
        ApplyPresentationSize(decoder, slot.Cell);
        var session = new DecoderSession(decoder, quality);

        // Frames are only stored in the session here. Nothing is drawn from this handler.
        decoder.PacketRead += _ => session.MarkPacketReceived();

        decoder.FrameReady += frame => session.SetLatestFrame(frame);
        decoder.AudioFrameReady += frame =>
        {
            // Audio frames are dropped while the decoder's audio is off. The route key joins the
            // camera id with the slot's archive session version.
            if (decoder.AudioEnabled)
                _audioOutput.Write(frame, $"archive:{slot.CameraId}:{slot.ArchiveSessionVersion}");
        };
        decoder.TelemetryChanged += telemetry =>
        {
            // Telemetry is stored before the dispatcher hop. The cell is only updated if this
            // session is still the active one when the posted call runs.
            session.Telemetry = telemetry;
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsCurrentPlaybackSlot(slot))
                    return;
                if (slot.Active == session)
                    ApplyTelemetry(slot.Cell, telemetry);
            });
        };
        decoder.StateChanged += (state, detail) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsCurrentPlaybackSlot(slot))
                    return;
                // A pending session only marks the cell as changing quality. It never touches the
                // connection state, which still belongs to the active session.
                if (slot.Pending == session)
                {
                    slot.Cell.IsQualityTransitioning = true;
                    if (state == "reconnecting")
                        slot.Cell.StatusLabel = "Подготовка " + QualityName(quality) + "…";
                    return;
                }
                if (slot.Active != session)
                    return;
                // Connection-lost and connection-restored tracking applies to live slots only. An
                // archive session in error changes only the label and the view-model state.
                if (!slot.IsArchive && state == "live")
                    MarkCellConnectionRestored(slot.Cell);
                else if (!slot.IsArchive && state is "error" or "reconnecting")
                {
                    slot.Cell.IsPlaying = false;
                    ScheduleCellConnectionLost(slot.Cell);
                }
                // "error" and "reconnecting" show the no-connection label, "live" shows the
                // live-video label, and any other state shows the connecting label.
                slot.Cell.StatusLabel = state is "error" or "reconnecting"
                    ? "Нет подключения"
                    : state == "live" ? "Живое видео" : "Подключение…";
                _viewModel.ApplyCameraStreamState(slot.CameraId, state);
            });
        };
        if (slot.IsArchive)
            decoder.PlaybackFailed += exception => Dispatcher.BeginInvoke(() =>
            {
                if (!IsCurrentPlaybackSlot(slot))
                    return;
                // A failed prefetch is dropped and disposed, and the next attempt is held off for
                // 2 seconds. The active session keeps playing.
                if (slot.ArchivePrefetch?.Session == session)
                {
                    slot.ArchivePrefetch = null;
                    slot.NextArchivePrefetchAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(2);
                    ClientDiagnostics.Write("archive-segment-prefetch",
                        $"failed camera={slot.CameraId}: {exception}");
                    _ = DisposeDecoderSessionAsync(session);
                    return;
                }
                if (slot.ArchiveHandover?.Session == session)
                {
                    // A failed speed handover clears both Pending and the handover, so the active
                    // session stays as it was.
                    slot.Pending = null;
                    slot.ArchiveHandover = null;
                    slot.Cell.IsQualityTransitioning = false;
                    ClientDiagnostics.Write("archive-speed-handover",
                        $"failed camera={slot.CameraId}: {exception}");
                    _ = DisposeDecoderSessionAsync(session);
                    return;
                }
                if (slot.Active != session)
                    return;
                // A recorder source the buffered reader cannot play goes to the compatibility stream.
                if (session.Decoder.IsBufferedRecorderArchive && TryBeginBufferedArchiveFallback(
                        slot, session, session.Decoder.ArchiveGeneration, exception))
                    return;
                // While the archive is paused no recovery starts. The cell is left waiting with a
                // fragment-unavailable label.
                if (!_archivePlaying)
                {
                    slot.Cell.IsArchiveMediaLoading = false;
                    slot.Cell.IsArchiveWaitingForRecord = true;
                    slot.Cell.StatusLabel = "Фрагмент архива недоступен";
                    return;
                }
                // TryStartRecovery returning false means a recovery is already under way for this
                // session, so a second one is not started.
                if (!session.TryStartRecovery())
                    return;
                ClientDiagnostics.Write(
                    "archive-playback-upstream",
                    $"failed camera={slot.CameraId} cursor={ResolveArchiveSlotCursor(slot, _archiveCursorUtc):O}: {exception}");
                _ = RecoverArchiveDecoderAsync(slot, session, false);
            });
        if (slot.IsArchive)
            decoder.PlaybackEnded += () => Dispatcher.BeginInvoke(() =>
            {
                if (!IsCurrentPlaybackSlot(slot))
                    return;
                if (slot.ArchivePrefetch?.Session == session)
                {
                    // A prefetch that ends after decoding at least one frame is kept for
                    // promotion. Only an empty one is dropped.
                    if (!session.HasDecodedFrame)
                    {
                        ClientDiagnostics.Write("archive-segment-prefetch", $"ended without frame camera={slot.CameraId}");
                        slot.ArchivePrefetch = null;
                        slot.NextArchivePrefetchAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(2);
                        _ = DisposeDecoderSessionAsync(session);
                    }
                    return;
                }
                if (slot.ArchiveHandover?.Session == session)
                {
                    if (!session.HasDecodedFrame)
                    {
                        slot.Pending = null;
                        slot.ArchiveHandover = null;
                        slot.Cell.IsQualityTransitioning = false;
                        ClientDiagnostics.Write("archive-speed-handover", $"ended without frame camera={slot.CameraId}");
                        _ = DisposeDecoderSessionAsync(session);
                    }
                    return;
                }
                if (slot.Active != session)
                    return;
                // When paused, an ended session that showed a frame keeps that frame. Only an
                // empty one reports that no record exists at the chosen time.
                if (!_archivePlaying)
                {
                    if (!session.HasDecodedFrame)
                    {
                        slot.Cell.IsArchiveMediaLoading = false;
                        slot.Cell.IsArchiveWaitingForRecord = true;
                        slot.Cell.StatusLabel = "Нет записи в выбранное время";
                    }
                    return;
                }
                // At the end of a segment a ready prefetch is promoted first. Recovery (passed
                // true here, false after a failure) runs only if promotion fails.
                if (TryPromoteArchivePrefetch(slot, session))
                    return;
                if (!session.TryStartRecovery())
                    return;
                _ = RecoverArchiveDecoderAsync(slot, session, true);
            });

        // Labels are only set when the session is not paused on its first frame and the caller
        // wants status updates. For archive slots the label is overwritten with the
        // archive-opening text.
        if (!pauseAfterFirstFrame && updateStatus)
        {
            slot.Cell.StatusLabel = slot.Cell.Frame is null ? "Подключение к медиасерверу…" : "Подготовка " + QualityName(quality) + "…";
            if (slot.IsArchive)
            {
                slot.Cell.IsArchiveMediaLoading = true;
                slot.Cell.StatusLabel = "Открытие архива…";
            }
        }
        return session;
    }
}
