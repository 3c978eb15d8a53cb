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
        var sessionStartUtc = archiveStartUtc ?? slot.ArchiveStartUtc;
        var sessionEndUtc = archiveEndUtc ?? slot.ArchiveEndUtc;
        var sessionArchiveSpeed = archiveSpeed ?? slot.ArchiveSpeed;
        var sessionArchiveDirection = archiveDirection ?? slot.ArchiveDirection;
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
                reconnect: false,
                requirePacketForConnection: false,
                archiveSpeed: sessionArchiveSpeed,
                applyNativePacing: true,
                archiveDirection: sessionArchiveDirection,
                pauseAfterFirstFrame: pauseAfterFirstFrame)
            : new LibAvVideoDecoder(
                slot.CameraId,
                quality,
                () => _connection.BuildMediaUri(slot.CameraId, quality),
                reconnect: true,
                requirePacketForConnection: true,
                archiveSpeed: 0,
                applyNativePacing: true,
                archiveDirection: 1,
                pauseAfterFirstFrame: false);
        decoder.PresentationFramesPerSecond = ResolvePresentationFramesPerSecond(slot.Cell);
        ApplyPresentationSize(decoder, slot.Cell);
        var session = new DecoderSession(decoder, quality);

        decoder.PacketRead += _ => session.MarkPacketReceived();

        decoder.FrameReady += frame => session.SetLatestFrame(frame);
        decoder.AudioFrameReady += frame =>
        {
            if (decoder.AudioEnabled)
                _audioOutput.Write(frame, $"archive:{slot.CameraId}:{slot.ArchiveSessionVersion}");
        };
        decoder.TelemetryChanged += telemetry =>
        {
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
                if (slot.Pending == session)
                {
                    slot.Cell.IsQualityTransitioning = true;
                    if (state == "reconnecting")
                        slot.Cell.StatusLabel = "Подготовка " + QualityName(quality) + "…";
                    return;
                }
                if (slot.Active != session)
                    return;
                if (!slot.IsArchive && state == "live")
                    MarkCellConnectionRestored(slot.Cell);
                else if (!slot.IsArchive && state is "error" or "reconnecting")
                {
                    slot.Cell.IsPlaying = false;
                    ScheduleCellConnectionLost(slot.Cell);
                }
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
                if (!_archivePlaying)
                {
                    slot.Cell.IsArchiveMediaLoading = false;
                    slot.Cell.IsArchiveWaitingForRecord = true;
                    slot.Cell.StatusLabel = "Фрагмент архива недоступен";
                    return;
                }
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
                if (TryPromoteArchivePrefetch(slot, session))
                    return;
                if (!session.TryStartRecovery())
                    return;
                _ = RecoverArchiveDecoderAsync(slot, session, true);
            });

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
    private DateTimeOffset ClampArchiveClockToDecodedMedia(DateTimeOffset requestedCursorUtc)
    {
        var master = ResolveArchiveClockMaster();
        if (master?.Active?.LastPresentedMediaPosition is not { } mediaPosition)
            return requestedCursorUtc;
        var presentedUtc = master.ArchiveStartUtc + TimeSpan.FromTicks(
            mediaPosition.Ticks * master.ArchiveDirection);
        var frameDuration = TimeSpan.FromSeconds(Math.Max(
            0.15,
            master.ArchiveSpeed / Math.Max(1, ResolvePresentationFramesPerSecond(master.Cell)) * 1.5));
        return master.ArchiveDirection < 0
            ? requestedCursorUtc < presentedUtc - frameDuration ? presentedUtc - frameDuration : requestedCursorUtc
            : requestedCursorUtc > presentedUtc + frameDuration ? presentedUtc + frameDuration : requestedCursorUtc;
    }
    private void EnsureArchiveSegmentPrefetch()
    {
        foreach (var slot in _playbackSessions.Values.Where(x =>
                     x.IsArchive && !x.Cell.IsServerArchiveMode && x.Active is { HasDecodedFrame: true } &&
                     x.ArchivePrefetch is null && x.ArchiveHandover is null &&
                     x.NextArchivePrefetchAttemptUtc <= DateTimeOffset.UtcNow))
        {
            var cursor = ResolveArchiveSlotCursor(slot, _archiveCursorUtc);
            var remainingUtc = slot.ArchiveDirection >= 0 ? slot.ArchiveEndUtc - cursor : cursor - slot.ArchiveEndUtc;
            if (remainingUtc <= TimeSpan.Zero || remainingUtc.TotalSeconds / Math.Max(0.25, slot.ArchiveSpeed) > 10 ||
                !TryResolveAdjacentArchiveRange(slot, out var startUtc, out var endUtc))
                continue;
            var prefetch = new ArchivePrefetch(startUtc, endUtc);
            slot.ArchivePrefetch = prefetch;
            try
            {
                prefetch.Session = CreateDecoderSession(
                    slot,
                    StreamQuality.Main,
                    startUtc,
                    endUtc,
                    pauseAfterFirstFrame: true);
                ClientDiagnostics.Write("archive-segment-prefetch",
                    $"started camera={slot.CameraId} start={startUtc:O} end={endUtc:O} " +
                    $"speed={slot.ArchiveSpeed:0.##}");
            }
            catch (Exception exception)
            {
                slot.ArchivePrefetch = null;
                slot.NextArchivePrefetchAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(2);
                ClientDiagnostics.Write("archive-segment-prefetch", exception.ToString());
            }
        }
    }
    private async Task LoadMapCameraPreviewAsync(int cameraId)
    {
        _mapCameraPreviewLifetime?.Cancel();
        _mapCameraPreviewLifetime?.Dispose();
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mapCameraPreviewLifetime = lifetime;
        try
        {
            var preview = await _connection.GetCameraPreviewAsync(cameraId, lifetime.Token);
            if (preview is null || lifetime.IsCancellationRequested || lifetime != _mapCameraPreviewLifetime ||
                !_mapInitialized)
                return;
            var dataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(preview.Value.Item1);
            var captured = preview.Value.Item2.ToOffset(DeviceUtcOffset).ToString("dd.MM.yyyy HH:mm:ss");
            var urlJson = JsonSerializer.Serialize(dataUrl, FlightProtocol.Json);
            var capturedJson = JsonSerializer.Serialize(captured, FlightProtocol.Json);
            await MapWebView.ExecuteScriptAsync(
                $"window.flightMapCameraPreview?.({cameraId}, {urlJson}, {capturedJson});");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ClientDiagnostics.Write("map-preview", $"camera={cameraId}; error={exception.Message}");
        }
    }
    private void PromoteReadyArchivePrefetchesAtBoundary()
    {
        foreach (var slot in _playbackSessions.Values.Where(x =>
                     x.IsArchive && x.Active is not null && x.ArchivePrefetch?.Session is { HasDecodedFrame: true })
                     .ToArray())
        {
            var cursor = ResolveArchiveSlotCursor(slot, _archiveCursorUtc);
            var frameDuration = TimeSpan.FromSeconds(Math.Max(
                0.15,
                slot.ArchiveSpeed / Math.Max(1, ResolvePresentationFramesPerSecond(slot.Cell)) * 1.5));
            if (slot.ArchiveDirection >= 0
                    ? cursor >= slot.ArchiveEndUtc - frameDuration
                    : cursor <= slot.ArchiveEndUtc + frameDuration)
                TryPromoteArchivePrefetch(slot, slot.Active!);
        }
    }
    private static DateTimeOffset ResolveArchiveSlotCursor(
        PlaybackSlot slot,
        DateTimeOffset fallbackUtc)
    {
        if (slot.Active?.LastPresentedMediaPosition is not { } mediaPosition)
            return fallbackUtc;
        var cursor = slot.ArchiveStartUtc + TimeSpan.FromTicks(
            mediaPosition.Ticks * slot.ArchiveDirection);
        var minimum = slot.ArchiveStartUtc <= slot.ArchiveEndUtc ? slot.ArchiveStartUtc : slot.ArchiveEndUtc;
        var maximum = slot.ArchiveStartUtc >= slot.ArchiveEndUtc ? slot.ArchiveStartUtc : slot.ArchiveEndUtc;
        return cursor < minimum ? minimum : cursor > maximum ? maximum : cursor;
    }
    private static bool TryResolveAdjacentArchiveRange(
        PlaybackSlot slot,
        out DateTimeOffset startUtc,
        out DateTimeOffset endUtc)
    {
        var tolerance = TimeSpan.FromSeconds(1);
        if (slot.ArchiveDirection >= 0)
        {
            var next = slot.Cell.ArchiveSegments
                .Where(x => x.EndUtc > slot.ArchiveEndUtc && x.StartUtc >= slot.ArchiveEndUtc - tolerance)
                .OrderBy(x => x.StartUtc)
                .FirstOrDefault();
            if (next is not null)
            {
                startUtc = next.StartUtc;
                endUtc = next.EndUtc;
                return true;
            }
        }
        else
        {
            var previous = slot.Cell.ArchiveSegments
                .Where(x => x.StartUtc < slot.ArchiveEndUtc - tolerance && x.EndUtc <= slot.ArchiveEndUtc + tolerance)
                .OrderByDescending(x => x.EndUtc)
                .FirstOrDefault();
            if (previous is not null)
            {
                startUtc = PlayableArchiveTailV2(previous);
                endUtc = previous.StartUtc;
                return true;
            }
        }
        startUtc = default;
        endUtc = default;
        return false;
    }
    private bool TryPromoteArchivePrefetch(PlaybackSlot slot, DecoderSession completedSession)
    {
        var prefetch = slot.ArchivePrefetch;
        var session = prefetch?.Session;
        if (session is null || !session.HasDecodedFrame)
            return false;
        slot.ArchivePrefetch = null;
        slot.Active = session;
        slot.ArchiveStartUtc = prefetch!.StartUtc;
        slot.ArchiveEndUtc = prefetch.EndUtc;
        slot.Cell.ArchiveFrameReady = false;
        slot.Cell.IsArchiveMediaLoading = false;
        if (ResolveArchiveClockMaster() == slot)
        {
            _archiveCursorUtc = prefetch.StartUtc;
            _archiveClockPrimed = false;
            RestartArchiveClock();
        }
        session.Decoder.ReleasePrefetchedPlayback();
        _ = DisposeDecoderSessionAsync(completedSession);
        ClientDiagnostics.Write("archive-segment-prefetch",
            $"promoted camera={slot.CameraId} start={prefetch.StartUtc:O} end={prefetch.EndUtc:O}");
        return true;
    }
    private bool TryBeginArchiveSpeedHandover(PlaybackSlot slot, double speed)
    {
        if (!slot.IsArchive || slot.Active is null || slot.Cell.IsArchiveWaitingForRecord)
            return false;
        var slotCursorUtc = ResolveArchiveSlotCursor(slot, _archiveCursorUtc);
        var currentSegment = slot.Cell.ArchiveSegments.FirstOrDefault(x =>
            slotCursorUtc >= x.StartUtc && slotCursorUtc < x.EndUtc);
        if (currentSegment is null)
            return false;
        var segmentEndUtc = slot.Cell.IsServerArchiveMode
            ? ResolvePrefetchedServerArchiveBoundaryV2(slot.Cell.ArchiveSegments, currentSegment, slot.ArchiveDirection)
            : ResolveDeviceArchiveBoundaryV2(currentSegment, slot.ArchiveDirection);
        if (slot.Pending is { } stalePending)
        {
            slot.Pending = null;
            slot.ArchiveHandover = null;
            _ = DisposeDecoderSessionAsync(stalePending);
        }
        if (slot.ArchivePrefetch?.Session is { } prefetchSession)
        {
            slot.ArchivePrefetch = null;
            _ = DisposeDecoderSessionAsync(prefetchSession);
        }
        slot.ArchiveSpeed = speed;
        slot.Active.Decoder.MediaPlaybackRate = speed;
        slot.Active.Decoder.PresentationFramesPerSecond = ResolvePresentationFramesPerSecond(slot.Cell);
        var handover = new ArchiveTransportHandover(
            slotCursorUtc,
            segmentEndUtc,
            speed,
            slot.ArchiveDirection);
        try
        {
            var session = CreateDecoderSession(
                slot,
                StreamQuality.Main,
                handover.StartUtc,
                handover.EndUtc,
                archiveSpeed: speed,
                archiveDirection: handover.Direction,
                updateStatus: false);
            handover.Session = session;
            slot.ArchiveHandover = handover;
            slot.Pending = session;
            slot.Cell.IsQualityTransitioning = true;
            ClientDiagnostics.Write(
                "archive-speed-handover",
                $"started camera={slot.CameraId} speed={speed:0.##} start={handover.StartUtc:O}");
            return true;
        }
        catch (Exception exception)
        {
            slot.ArchiveHandover = null;
            ClientDiagnostics.Write("archive-speed-handover", exception.ToString());
            return false;
        }
    }
    private void RenderDecoderFrame(PlaybackSlot slot, DecoderSession session)
    {
        if (slot.ArchivePrefetch?.Session == session)
            return;
        if (!IsCurrentPlaybackSlot(slot) || (slot.Active != session && slot.Pending != session))
        {
            session.ReleasePendingFrame();
            return;
        }
        if (slot.IsArchive &&
            !slot.Cell.IsArchiveWaitingForRecord &&
            slot.ArchiveHandover is null &&
            (_archivePlaying || !slot.Cell.ArchiveFrameReady) &&
            session.IsFrameStale(TimeSpan.FromSeconds(3)) &&
            session.TryStartRecovery())
        {
            if (session.HasDecodedFrame)
                LibAvVideoDecoder.TryResetHardwareDevice(TimeSpan.FromMinutes(1));
            slot.Cell.StatusLabel = "Автовосстановление архива…";
            _ = RecoverArchiveDecoderAsync(slot, session, false);
            return;
        }
        if (slot.IsArchive && !_archivePlaying && slot.Cell.ArchiveFrameReady)
        {
            session.ReleasePendingFrame();
            return;
        }
        var frame = session.TakeLatestFrame();
        if (frame is null)
            return;
        try
        {
            var bitmap = session.Bitmap;
            if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
            {
                bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null);
                session.Bitmap = bitmap;
            }
            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels,
                frame.Stride, 0);
            if (frame.Position is { } framePosition)
                session.MarkPresented(framePosition);
            if (slot.IsArchive)
            {
                slot.ArchiveOpenFailureRange = null;
                slot.ArchiveOpenFailures = 0;
            }

            if (!slot.IsArchive)
                _lastFrames[(slot.CameraId, session.Quality)] = bitmap;
            slot.Cell.IsPreviewFrame = false;
            if (!slot.IsArchive)
            {
                MarkCellConnectionRestored(slot.Cell);
                _viewModel.ApplyCameraStreamState(slot.CameraId, "live");
            }
            if (slot.Pending == session)
                PromotePendingSession(slot, session);
            else if (slot.Active == session)
            {
                slot.Cell.Frame = bitmap;
                slot.Cell.Quality = session.Quality;
                slot.Cell.IsPlaying = true;
                slot.Cell.IsQualityTransitioning = slot.Pending is not null;
                slot.Cell.StatusLabel = slot.Pending is null
                    ? "Живое видео"
                    : "Подготовка " + QualityName(slot.Pending.Quality) + "…";
            }
            if (slot.IsArchive && slot.Active == session)
                slot.Cell.StatusLabel = slot.Cell.IsServerArchiveMode ? "Архив сервера" : "Архив устройства";
            if (slot.IsArchive && slot.Active == session)
            {
                if (frame.Position is { } archiveFramePosition)
                    ApplyArchiveMediaPosition(slot, archiveFramePosition);
                slot.Cell.ArchiveFrameReady = true;
                slot.Cell.IsArchiveMediaLoading = false;
                if (!_archivePlaying)
                {
                    slot.Cell.IsArchivePlaying = false;
                    slot.Cell.StatusLabel = "Archive: pause";
                }
            }
        }
        finally
        {
            frame.Dispose();
        }
    }
}
