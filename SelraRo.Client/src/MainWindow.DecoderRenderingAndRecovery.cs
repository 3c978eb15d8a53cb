/*
 * Drives per-cell playback for the camera wall. Decoder paint callbacks pass through gates so that
 * only a slot's current active or pending session paints. A pending session replaces the active
 * one on its first painted frame, which lets quality and archive speed change without a visible
 * cut. Archive transports are rebuilt when they stall, fail to open or reach a boundary, and a
 * health pass repairs orphaned slots and timed-out handovers. Shared state includes
 * _playbackSessions keyed by slot, the global archive cursor and playing flag, and each cell's
 * ArchiveSessionVersion, which makes callbacks from superseded sessions drop their frames.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelraRo.Client;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;

#pragma warning disable CA1416
namespace SelraRo.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts an archive speed change by opening a second low-quality session from the slot's
        /// cursor to the boundary of the recorded segment that holds it. That session becomes
        /// Pending, and PromotePendingSession swaps it in when it paints. Returns false for live
        /// slots, slots without an active session, cells waiting for a record, a cursor outside
        /// every segment, or a failed session creation, so the caller can fall back to another
        /// path.
        /// </summary>
        private bool TryBeginArchiveSpeedHandover(PlaybackSlot slot, double speed)
        {
            if (!slot.IsArchive || slot.Active is null || slot.Cell.IsArchiveWaitingForRecord)
                return false;

            // The per-slot cursor is derived from the global _archiveCursorUtc. Segments are
            // half-open, so a cursor exactly at a segment's EndUtc matches the following segment
            // or none at all, and then no handover starts.
            var slotCursorUtc = ResolveArchiveSlotCursor(slot, _archiveCursorUtc);
            var segment = slot.Cell.ArchiveSegments.FirstOrDefault(x =>
                slotCursorUtc >= x.StartUtc && slotCursorUtc < x.EndUtc);
            if (segment is null)
                return false;

            // Server mode resolves the boundary from the whole segment list, and device mode from
            // the matched segment alone; both receive the slot's direction.
            var boundary = slot.Cell.IsServerArchiveMode
                ? ResolvePrefetchedServerArchiveBoundaryV2(slot.Cell.ArchiveSegments, segment, slot.ArchiveDirection)
                : ResolveDeviceArchiveBoundaryV2(segment, slot.ArchiveDirection);
            // A newer handover supersedes a pending one. Only its session must be disposed; the active
            // session may simultaneously be the prefetched one, and disposing it would leave its cached
            // frame with no owner while the steady transport keeps reusing that dead session.
            if (slot.Pending is { } stalePending)
            {
                // Pending and the handover are cleared before disposal starts. Late paint
                // callbacks from the stale session then match neither Active nor Pending, so
                // RenderDecoderFrame only releases their frames.
                slot.Pending = null;
                slot.ArchiveHandover = null;
                _ = DisposeDecoderSessionAsync(stalePending);
            }
            if (slot.ArchivePrefetch?.Session is { } stalePrefetch)
            {
                // The prefetch is dropped because the handover opens its own session from the
                // current cursor.
                slot.ArchivePrefetch = null;
                if (!ReferenceEquals(stalePrefetch, slot.Active))
                    _ = DisposeDecoderSessionAsync(stalePrefetch);
            }
            // The new speed goes to the still-active decoder right away, so the old session plays
            // at the new rate until the replacement paints its first frame.
            slot.ArchiveSpeed = speed;
            // Server time kept its identity during seek/start transport and playlist advancement. Speed
            // control is not allowed to become the first operation that changes the media clock basis.
            slot.Active.Decoder.MediaPlaybackRate = speed;
            slot.Active.Decoder.PresentationFramesPerSecond =
                ResolvePresentationFramesPerSecond(slot.Cell);

            // The handover records start, end, speed and direction. PromotePendingSession copies
            // these onto the slot only when handover.Session is the session being promoted.
            var handover = new ArchiveTransportHandover(
                slotCursorUtc, boundary, speed, slot.ArchiveDirection);
            try
            {
                // Archive speed handovers always open at StreamQuality.Sub, whatever quality the
                // active session uses.
                var session = CreateDecoderSession(
                    slot,
                    StreamQuality.Sub,
                    handover.StartUtc,
                    handover.EndUtc,
                    false,
                    speed,
                    handover.Direction,
                    false);
                // Session is linked before the handover is stored. This keeps the reference check
                // in PromotePendingSession true as soon as the session can paint.
                handover.Session = session;
                slot.ArchiveHandover = handover;
                slot.Pending = session;
                // The cell stays in its transitioning state until promotion. If nothing paints,
                // EnsureArchivePlaybackHealthAsync clears it after 8 seconds.
                slot.Cell.IsQualityTransitioning = true;
                ClientDiagnostics.Write(
                    "archive-speed-handover",
                    $"started camera={slot.CameraId} speed={speed:0.##} start={handover.StartUtc:O}");
                return true;
            }
            catch (Exception exception)
            {
                // Pending stays null because any stale session was cleared above. The active
                // decoder keeps the new rate already set on it.
                slot.ArchiveHandover = null;
                ClientDiagnostics.Write("archive-speed-handover", exception.ToString());
                return false;
            }
        }

        #region Декодирование и рассылка кадров

        /// <summary>
        /// Paint callback for a decoder session. A chain of gates either drops the frame, by
        /// releasing it and returning, or starts recovery. The surviving frame is written into the
        /// session's WriteableBitmap, and the cell, cursor, frame history and failure counters are
        /// updated from it. Gate order matters: hidden or gap cells come first, then the prefetch
        /// session, superseded sessions, retirement, the buffered fail-safe, stall recovery and the
        /// pause hold.
        /// </summary>
        private void RenderDecoderFrame(PlaybackSlot slot, DecoderSession session)
        {
            // Hidden archive cells and cells in a wall gap never paint. Buffered sessions still
            // report to their fail-safe, with the visible flag false.
            if (slot.IsArchive && (!slot.Cell.IsVisibleInWall
                || (_archiveWallEnabled && IsArchiveWallGap(slot.Cell, ArchiveWallCalendar))))
            {
                if (session.Decoder.IsBufferedRecorderArchive)
                    session.BufferedArchiveFailSafe.Observe(
                        session.Decoder.ArchiveGeneration,
                        Stopwatch.GetTimestamp(),
                        false);
                session.ReleasePendingFrame();
                return;
            }

            // Returns without releasing the pending frame, so the prefetch session keeps its
            // cached frame until that session is used or disposed.
            if (ReferenceEquals(slot.ArchivePrefetch?.Session, session))
                return;

            // A stopped callback is older than the last queued stream message. Its pooled frames considered
            // contain no presentation identity to validate, so the only safe operation is to release them.
            if (!IsCurrentPlaybackSlot(slot)
                || (!ReferenceEquals(slot.Active, session) && !ReferenceEquals(slot.Pending, session)))
            {
                session.ReleasePendingFrame();
                return;
            }

            // No session of a slot paints while that slot's archive retirement is pending.
            if (slot.ArchiveRetirement is not null)
            {
                session.ReleasePendingFrame();
                return;
            }

            // Only the active buffered session consults its fail-safe. A stopped fail-safe
            // suppresses painting. An overdue first frame tries a fallback, and if the fallback
            // does not start, the frame still paints.
            if (slot.IsArchive && slot.Active == session && session.Decoder.IsBufferedRecorderArchive)
            {
                var currentGeneration = session.Decoder.ArchiveGeneration;
                var now = Stopwatch.GetTimestamp();
                session.BufferedArchiveFailSafe.Observe(
                    currentGeneration, now, slot.Cell.IsVisibleInWall);
                if (session.BufferedArchiveFailSafe.IsStopped)
                {
                    session.ReleasePendingFrame();
                    return;
                }
                if (session.BufferedArchiveFailSafe.IsFirstFrameOverdue(currentGeneration, now)
                    && TryBeginBufferedArchiveFallback(
                        slot,
                        session,
                        currentGeneration,
                        new TimeoutException(
                            "Buffered archive did not paint its first frame before the startup deadline.")))
                {
                    return;
                }
            }

            // The remote recorder has no independent archive clock. If it returns EAGAIN while the local
            // UTC transport still wants a frame, restart exactly that playback source and wall clock.
            if (slot.IsArchive && !slot.Cell.IsArchiveWaitingForRecord
                && !session.Decoder.IsBufferedRecorderArchive
                && !session.Decoder.IsWaitingForArchiveWallClock && slot.ArchiveHandover is null
                && (_archivePlaying || !slot.Cell.ArchiveFrameReady)
                && session.IsFrameStale(TimeSpan.FromSeconds(3))
                && session.IsArchivePlaybackRecoveryDue()
                && session.TryStartRecovery())
            {
                // switch failover: do not let the old handle's AVHWDevice refcount race the new open.
                if (session.HasDecodedFrame)
                    LibAvVideoDecoder.TryResetHardwareDevice(TimeSpan.FromMinutes(1));
                slot.Cell.StatusLabel = "Автовосстановление архива…";
                // Recovery runs without being awaited. This callback returns at once, so the stale
                // frame is never painted.
                _ = RecoverArchiveDecoderAsync(slot, session);
                return;
            }

            // A paused cell that already shows a frame drops newer frames, so the image stays
            // fixed on the paused position.
            if (slot.IsArchive && !_archivePlaying && slot.Cell.ArchiveFrameReady)
            {
                session.ReleasePendingFrame();
                return;
            }

            var frame = session.TakeLatestFrame();
            // TakeLatestFrame returns null when nothing is queued; from here on the finally block
            // disposes the frame on every path.
            if (frame is null) return;

            try
            {
                // A buffered frame from an older generation is discarded; it belongs to a window
                // that was replaced after it was decoded.
                if (session.Decoder.IsBufferedRecorderArchive
                    && frame.ArchiveGeneration != session.Decoder.ArchiveGeneration)
                    return;

                var bitmap = session.Bitmap;
                // The bitmap is reallocated only when the size changes, for example 1920x1080 to
                // 640x360. The cell's Frame is then replaced further down.
                if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
                {
                    bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
                    session.Bitmap = bitmap;
                }
                // Always repaint, even when the pixels are identical: WriteableBitmap is not animatable, so
                // binding consumers on other threads can see a stalled identity as a frozen image and some
                // WPF versions re-work unchanged assignments with 0xFFFF dirty rects, doing nothing.
                bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Stride, 0);
                // Only frames that carry a media position are recorded as presented, along with
                // their source time and archive identity.
                if (frame.Position is { } position)
                    session.MarkPresented(position, frame.SourceUtc, frame.ArchiveIdentity, frame.ArchiveNavigationUtc);
                if (frame.ArchiveGeneration is { } paintedGeneration)
                    session.BufferedArchiveFailSafe.MarkPainted(paintedGeneration);
                if (slot.IsArchive)
                    CompleteArchiveCursorRequestOnPaint(slot, session, frame.ArchiveGeneration);
                if (slot.IsArchive)
                    MarkBufferedArchiveFramePaintedV2(slot, session, frame.ArchiveGeneration);
                // Any painted archive frame clears the open-failure streak, so
                // RecoverArchiveDecoderAsync counts from one again on the next failure.
                if (slot.IsArchive)
                {
                    slot.ArchiveOpenFailureRange = null;
                    slot.ArchiveOpenFailures = 0;
                }

                // Live bitmaps are remembered per camera and quality; archive frames are not
                // stored here.
                if (!slot.IsArchive)
                    _lastFrames[(slot.CameraId, session.Quality)] = bitmap;
                slot.Cell.IsPreviewFrame = false;
                if (!slot.IsArchive)
                {
                    // A presented packet proves a fresh EMPTY source after reconnect. Archive opens can
                    // legitimately return EAGAIN briefly and must not erase a valid live tombstone.
                    MarkCellConnectionRestored(slot.Cell);
                    _viewModel.ApplyCameraStreamState(slot.CameraId, "live");
                }

                // Переключение качества: новый поток только что дал первый кадр —
                // выполняем «кат» на этом кадре, закрывая декодер старого потока.
                if (ReferenceEquals(slot.Pending, session))
                {
                    // Quality or speed cut: the pending session's first painted frame makes it
                    // active, and the old decoder is disposed inside PromotePendingSession.
                    PromotePendingSession(slot, session);
                }
                else if (ReferenceEquals(slot.Active, session))
                {
                    slot.Cell.Frame = bitmap;
                    slot.Cell.Quality = session.Quality;
                    slot.Cell.IsPlaying = true;
                    // The active session keeps showing while a pending one warms up, and the
                    // status names the pending quality.
                    slot.Cell.IsQualityTransitioning = slot.Pending is not null;
                    slot.Cell.StatusLabel = slot.Pending is null
                        ? "Живое видео"
                        : "Подготовка " + QualityName(slot.Pending.Quality) + "…";
                }

                if (slot.IsArchive && ReferenceEquals(slot.Active, session))
                {
                    // The archive label overrides the live label set just above, and distinguishes
                    // server, device and sampled buffered device playback.
                    slot.Cell.StatusLabel = slot.Cell.IsServerArchiveMode
                        ? "Архив сервера"
                        : session.Decoder.IsBufferedRecorderArchive && session.Decoder.BufferedArchiveState == "sampled"
                            ? "Архив устройства · выборочная перемотка"
                            : "Архив устройства";
                }
                // Архивная позиция берётся из реального PTS и измеренной скорости. Ранее UI-часы
                // умножались на speed, а декодер умножал те же часы ещё раз.
                if (slot.IsArchive && ReferenceEquals(slot.Active, session))
                {
                    // Navigation time is preferred over source time. The media position is used
                    // only when a frame carries neither.
                    var presentedUtc = frame.ArchiveNavigationUtc ?? frame.SourceUtc;
                    if (presentedUtc is { } navigationUtc)
                        ApplyArchiveMediaUtc(slot, navigationUtc);
                    else if (frame.Position is { } mediaPosition)
                        ApplyArchiveMediaPosition(slot, mediaPosition);
                    if (frame.Position is { } archivePosition)
                    {
                        // Дубли недекодируемых секунд синтезируются при paint, а не при декодировании:
                        // любой прокрут вправо инвалидирует их конструктивно (SIP.md v3 §16.2).
                        _steppedArchiveFrames.Remove(slot.Cell);
                        // The frame history budget is 64 MiB shared by archive cells; four archive
                        // cells give 16 MiB each, and Math.Max prevents division by zero. Without
                        // a UTC, the key is ArchiveStartUtc plus position times direction. With
                        // direction -1 and a 10-second position, that is 10 seconds before the
                        // start.
                        session.FrameHistory.Add(
                            presentedUtc ?? (slot.ArchiveStartUtc
                                + TimeSpan.FromTicks(archivePosition.Ticks * slot.ArchiveDirection)),
                            bitmap,
                            64L * 1024 * 1024 / Math.Max(1, _viewModel.Cells.Count(
                                cell => cell.IsArchiveMode)),
                            frame.SourceTimestamp);
                    }
                    // Seek remains a continuous transport. It is settled when a decoded frame physically
                    // enters this cell's exact source-time frame, not when the UI cursor crosses into an
                    // intervening recorded segment that the transport intentionally did not request.
                    slot.Cell.ArchiveFrameReady = true;
                    slot.Cell.IsArchiveMediaLoading = false;
                    // While paused, the first frame after a seek is still painted and then
                    // labelled as paused; the gate above holds later frames back.
                    if (!_archivePlaying)
                    {
                        slot.Cell.IsArchivePlaying = false;
                        slot.Cell.StatusLabel = "Archive: pause";
                    }
                }
            }
            finally
            {
                // Returns the pooled frame on every path after TakeLatestFrame, including the
                // generation-mismatch return.
                frame.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the archive transport of a slot whose active or pending session stalled, failed
        /// or ended (playbackEnded). An end within one second of the requested boundary counts as
        /// completed. An end that yields no frame counts as a failed open, retried with growing
        /// delays and made terminal on the third attempt. If the slot is the clock master, the
        /// global cursor moves to the reopen point or the boundary. The cell is then marked
        /// loading, its session version is bumped, and all subscriptions are rebuilt.
        /// </summary>
        private async Task RecoverArchiveDecoderAsync(PlaybackSlot slot, DecoderSession session,
            bool playbackEnded = false)
        {
            // Recovery for a superseded slot or session does nothing, because a newer transport
            // already owns the cell.
            if (!IsCurrentPlaybackSlot(slot)
                || !slot.IsArchive
                || (!ReferenceEquals(slot.Active, session) && !ReferenceEquals(slot.Pending, session)))
                return;
            // The closing frame may cross on the network immediately after the end-of-stream packet.
            // Preserve the requested boundary instead of reopening the archive and losing final frames.
            // Device EOF also commonly arrives a small fraction of a second before its last decoded frame.
            // Completing every requested hour is a data-integrity contract, so accept a closing frame
            // inside the navigation tolerance instead of replaying the same failing open forever.
            bool completedBoundary = playbackEnded && CanCompleteArchiveBoundary(
                session.HasDecodedFrame ? CaptureArchiveCalendarReopenUtc(slot, session) : null,
                slot.ArchiveEndUtc,
                slot.ArchiveDirection);
            if (playbackEnded && !completedBoundary && ReferenceEquals(slot.Active, session))
            {
                // A complete, correctly closed session that yielded no frame is a failed open, not a
                // playback event. Do not convert it into wall-clock EOF and travel to the next hour: the
                // recorder may have been saving exactly when its MF writer refused these descriptors.
                var failureRange = (slot.Cell.ArchiveSourceKey, slot.ArchiveDirection,
                    slot.ArchiveStartUtc.UtcTicks, slot.ArchiveEndUtc.UtcTicks);
                slot.ArchiveOpenFailures = slot.ArchiveOpenFailureRange == failureRange
                    ? slot.ArchiveOpenFailures + 1 : 1;
                slot.ArchiveOpenFailureRange = failureRange;
                var failures = slot.ArchiveOpenFailures;
                slot.Cell.StatusLabel = failures < 3
                    ? "Устройство не отдало архив · повторная попытка…"
                    : "Устройство прервало архив · повторите вручную";
                if (failures < 3)
                {
                    try { await Task.Delay(TimeSpan.FromMilliseconds(350 * failures), _lifetime!.Token); }
                    catch (OperationCanceledException) { return; }
                    // The slot may have been replaced during the delay, so ownership is checked
                    // again before reopening.
                    if (!IsCurrentPlaybackSlot(slot) || !ReferenceEquals(slot.Active, session)) return;
                }
                else
                {
                    MarkBufferedArchiveTerminalFailure(slot, session);
                    return;
                }
            }
            // A clock-master stall that has not reached the boundary resumes from the reopen
            // point. The global cursor and every archive cell's cursor move there together.
            if (!_archiveWallEnabled && !completedBoundary && ReferenceEquals(slot.Active, session)
                && session.LastPresentedMediaPosition is not null
                && ReferenceEquals(ResolveArchiveClockMaster(), slot))
            {
                SetArchiveCalendarCursor(CaptureArchiveCalendarReopenUtc(slot, session));
                _archiveClockPrimed = false;
                RestartArchiveClock();
                foreach (var member in _viewModel.Cells.Where(x => x.IsArchiveMode))
                    member.ArchiveCursorUtc = _archiveCursorUtc;
            }
            if (!_archiveWallEnabled && playbackEnded && ReferenceEquals(slot.Active, session)
                && ReferenceEquals(ResolveArchiveClockMaster(), slot))
            {
                // A completed boundary moves all archive cells to the boundary instant, and each
                // recomputes whether it has a record there.
                if (completedBoundary)
                {
                    SetArchiveCalendarCursor(slot.ArchiveEndUtc);
                    _archiveClockPrimed = false;
                    RestartArchiveClock();
                    foreach (var member in _viewModel.Cells.Where(x => x.IsArchiveMode))
                    {
                        member.ArchiveCursorUtc = _archiveCursorUtc;
                        member.IsArchivePlaying = _archivePlaying;
                        member.IsArchiveWaitingForRecord = !member.HasRecordAt(_archiveCursorUtc);
                    }
                }
            }
            // Cells waiting for a record are not shown as loading, since nothing will arrive for
            // them.
            slot.Cell.ArchiveFrameReady = false;
            slot.Cell.IsArchiveMediaLoading = !slot.Cell.IsArchiveWaitingForRecord;
            // A recorder restart is not an EOF. Keep the same global cursor and resume opens that second.
            slot.ForceArchiveTransportRebuild = true;
            // The version invalidates an in-flight device detection which was started by the old failed
            // decoder, so the recovered open cannot consume its stale recorder name or segment.
            slot.Cell.ArchiveSessionVersion++;
            try
            {
                await RebuildSubscriptionsAsync();
                // The ordinary end-of-stream at the global hour boundary is only a handoff point. Resume
                // the same transport immediately; empty hours remain deselected and never play as blank.
                if (completedBoundary && _archivePlaying
                    && _viewModel.Cells.Where(x => x.IsArchiveMode).All(x => !x.HasRecordAt(_archiveCursorUtc)))
                {
                    // Resume the recorded source already chosen by the playback transport. EOF at an hour
                    // edge is a segment handoff point, not a user intent to jump to another camera.
                    await MoveArchiveCursorToNearestRecordV2Async(true);
                }
            }
            catch when (!_lifetime!.IsCancellationRequested)
            {
                slot.Cell.StatusLabel = "Повторное открытие архива…";
            }
        }

        /// <summary>
        /// Measures how far the painted time falls short of the boundary in playback direction,
        /// accepting 0 to 1 second inclusive. Reverse example: with the boundary at 10:00:00 and
        /// the last paint at 10:00:00.5, -0.5 times -1 gives 0.5, so the result is true. A frame
        /// past the boundary or no painted time gives false.
        /// </summary>
        private static bool CanCompleteArchiveBoundary(
            DateTimeOffset? paintedUtc, DateTimeOffset boundary, int direction)
        {
            if (paintedUtc is not { } painted) return false;
            var lagSeconds = (boundary - painted).TotalSeconds * (direction < 0 ? -1 : 1);
            return lagSeconds >= 0 && lagSeconds <= 1;
        }

        /// <summary>
        /// Gives up the buffered recorder reader of a slot whose first picture is overdue or whose
        /// source it cannot play, and reopens the same time through the compatibility archive
        /// stream. The fail-safe allows one fallback per session, and only for the generation it
        /// watches. The camera is remembered, so its later sessions skip the buffered reader.
        /// </summary>
        private bool TryBeginBufferedArchiveFallback(PlaybackSlot slot, DecoderSession session,
            Guid generation, Exception error)
        {
            if (!session.BufferedArchiveFailSafe.TryBeginFallback(generation, session.Decoder.ArchiveGeneration, error))
                return false;
            ClientDiagnostics.Write("archive-buffered-fallback",
                $"camera={slot.CameraId} generation={generation}: {error.Message}");
            _legacyRecorderArchiveCameras.Add(slot.CameraId);
            session.ReleasePendingFrame();
            // As in RecoverArchiveDecoderAsync: the forced rebuild refuses to keep this slot, and
            // the new version makes late callbacks of the buffered session drop their frames.
            slot.ForceArchiveTransportRebuild = true;
            slot.Cell.ArchiveSessionVersion++;
            slot.Cell.ArchiveFrameReady = false;
            slot.Cell.IsArchiveMediaLoading = true;
            slot.Cell.StatusLabel = "Архив устройства · совместимый режим";
            _ = RebuildSubscriptionsAsync();
            return true;
        }

        /// <summary>
        /// A painted archive picture shows that the tile's source plays, so a terminal failure flag
        /// is cleared. For a buffered reader only a picture of its current generation counts; one
        /// from a replaced window says nothing about the new one.
        /// </summary>
        private static void MarkBufferedArchiveFramePaintedV2(PlaybackSlot slot, DecoderSession session, Guid? generation)
        {
            if (session.Decoder.IsBufferedRecorderArchive && generation != session.Decoder.ArchiveGeneration) return;
            slot.Cell.ArchivePlaybackFailed = false;
        }

        /// <summary>
        /// The third failed open of the same range: the tile stops retrying until the operator
        /// opens its archive again. The stopped fail-safe keeps a buffered session from painting,
        /// the failed flag keeps clock and wall reconciliation from reopening it, and its pending
        /// cursor request is dropped so the shared clock no longer waits for it.
        /// </summary>
        private void MarkBufferedArchiveTerminalFailure(PlaybackSlot slot, DecoderSession session)
        {
            session.BufferedArchiveFailSafe.Stop();
            session.ReleasePendingFrame();
            slot.Cell.ArchivePlaybackFailed = true;
            slot.Cell.IsArchiveMediaLoading = false;
            slot.Cell.IsArchivePlaying = false;
            _archiveCursorRequests.Remove(slot.Cell);
            ClientDiagnostics.Write("archive-open-terminal",
                $"camera={slot.CameraId} source={slot.ArchiveSourceKey} range={slot.ArchiveStartUtc:O}..{slot.ArchiveEndUtc:O} failures={slot.ArchiveOpenFailures}");
        }

        /// <summary>
        /// Periodic archive health pass, which runs only while playing. The Interlocked flag allows
        /// one pass at a time, and an overlapping call returns immediately. Each visible archive
        /// cell that should be playing is checked, and the first repair found (orphan rebuild,
        /// handover timeout or stall recovery) ends the pass. Buffered sessions only get status
        /// updates here, because their fail-safe runs in RenderDecoderFrame.
        /// </summary>
        private async Task EnsureArchivePlaybackHealthAsync()
        {
            if (!_archivePlaying
                || Interlocked.CompareExchange(ref _archiveHealthRecoveryActive, 1, 0) != 0)
                return;
            try
            {
                // A candidate has a camera, is not waiting for a record, and either has a record
                // at the cursor, can continue across a server gap, or already owns an active
                // archive session.
                var visibleArchiveCells = _viewModel.Cells
                    .Where(cell => cell.IsArchiveMode && cell.IsVisibleInWall)
                    .Where(cell => !cell.IsArchiveWaitingForRecord && cell.Camera is not null
                        && (cell.HasRecordAt(_archiveCursorUtc)
                            || CanContinueServerArchiveAcrossGap(cell, _archiveCursorUtc)
                            || (_playbackSessions.TryGetValue(cell.Slot, out var pendingSlot)
                                && pendingSlot.IsArchive && pendingSlot.Active is not null)))
                    .ToArray();
                if (visibleArchiveCells.Length == 0)
                    return;
                foreach (var cell in visibleArchiveCells)
                {
                    // A slot whose retirement task is still running is skipped until that task
                    // completes.
                    if (_playbackSessions.TryGetValue(cell.Slot, out var busySlot)
                        && busySlot.ArchiveRetirement is { IsCompletedSuccessfully: false })
                        continue;
                    // A missing slot, a slot owned by another cell, a live slot, a version
                    // mismatch or no active session means an orphan. One rebuild repairs every
                    // slot, so the pass returns.
                    if (!_playbackSessions.TryGetValue(cell.Slot, out var slot)
                        || !ReferenceEquals(slot.Cell, cell)
                        || !slot.IsArchive
                        || slot.ArchiveSessionVersion != cell.ArchiveSessionVersion
                        || slot.Active is null)
                    {
                        // Version-only invalidation without a rebuild leaves the cell silently waiting
                        // for a transport that no longer exists. Any detected orphan is repaired.
                        ClientDiagnostics.Write("archive-playback-watchdog",
                            $"rebuild orphaned session camera={cell.Camera!.Id} slot={cell.Slot} " +
                            $"cellVersion={cell.ArchiveSessionVersion} slotVersion={slot?.ArchiveSessionVersion}");
                        await RebuildSubscriptionsAsync();
                        return;
                    }
                    if (slot.ArchiveHandover is { } handover)
                    {
                        // A speed handover gets 8 seconds to paint. After that the pending session
                        // is discarded and the transport is rebuilt under a new version.
                        if (DateTimeOffset.UtcNow - handover.StartedUtc < TimeSpan.FromSeconds(8))
                            continue;
                        var stalePending = slot.Pending;
                        slot.Pending = null;
                        slot.ArchiveHandover = null;
                        cell.IsQualityTransitioning = false;
                        if (stalePending is not null)
                            _ = DisposeDecoderSessionAsync(stalePending);
                        ClientDiagnostics.Write(
                            "archive-speed-handover",
                            $"timeout camera={cell.Camera.Id} speed={cell.ArchiveSpeed:0.##}; rebuilding transport");
                        cell.ArchiveSessionVersion++;
                        await RebuildSubscriptionsAsync();
                        return;
                    }
                    var active = slot.Active;
                    // No frame here may re-present the previous source: either the pending archive frame
                    // is committed, or the visible frame is marked as missing/preparing.
                    if (active.Decoder.IsBufferedRecorderArchive)
                    {
                        if (!active.BufferedArchiveFailSafe.IsStopped && slot.ArchiveRetirement is null)
                        {
                            cell.IsArchiveMediaLoading =
                                active.Decoder.BufferedArchiveState == "buffering";
                            if (cell.IsArchiveMediaLoading)
                                cell.StatusLabel = "Подготовка окна архива…";
                        }
                        continue;
                    }
                    // A session waiting for the wall clock, or one that made progress in the last
                    // 3 seconds, is considered healthy.
                    if (active.Decoder.IsWaitingForArchiveWallClock
                        || !active.IsPlaybackProgressStale(TimeSpan.FromSeconds(3)))
                        continue;
                    // sourceAlive only feeds the diagnostic line below.
                    var sourceAlive = !active.IsPacketStale(TimeSpan.FromSeconds(2));
                    if (!active.IsArchivePlaybackRecoveryDue())
                    {
                        // Hourly source completion can look like silence while the recorded boundary waits
                        // for the lagging global clock. Keep the safety counter, but never restart merely
                        // because wall/source progress is waiting rather than stalled.
                        cell.IsArchiveMediaLoading = true;
                        cell.StatusLabel = "Подготовка кадров архива…";
                        continue;
                    }
                    // TryStartRecovery claims the session's recovery. A claim that fails, for
                    // example because recovery is already running, leaves the cell untouched.
                    if (active.TryStartRecovery())
                    {
                        ClientDiagnostics.Write("archive-playback-watchdog",
                            $"restart stalled session camera={cell.Camera.Id} slot={cell.Slot} " +
                            $"speed={_archiveSpeed:0.##} cursor={_archiveCursorUtc:O} " +
                            $"lastPosition={active.LastMediaPosition} sourceAlive={sourceAlive}");
                        cell.IsArchiveMediaLoading = true;
                        cell.StatusLabel = "Автовосстановление архива…";
                        await RecoverArchiveDecoderAsync(slot, active);
                        return;
                    }
                }
            }
            catch (Exception exception) when (!_lifetime!.IsCancellationRequested)
            {
                ClientDiagnostics.Write("archive-playback-watchdog", exception.ToString());
            }
            finally
            {
                // The guard is released in finally, so a thrown or early-returned pass never
                // blocks later ones.
                Interlocked.Exchange(ref _archiveHealthRecoveryActive, 0);
            }
        }

        /// <summary>
        /// Проверяет, что событие пришло от актуального сеанса этого слота. При разрыве соединения
        /// уже сформированные структурные кадры могут ещё колбэкнуть после смены потока: кадр обязан
        /// обратно в пул, а остановка декодера — вернуться в UI-поток для joinable-await.
        /// </summary>
        private bool IsCurrentPlaybackSlot(PlaybackSlot slot)
            => _playbackSessions.TryGetValue(slot.Slot, out var current)
               && ReferenceEquals(current, slot)
               && (!slot.IsArchive || slot.ArchiveSessionVersion == slot.Cell.ArchiveSessionVersion);

        /// <summary>
        /// Picks the archive slot whose painted time drives the global clock. Without the wall, a
        /// visible selected archive cell decides. Its slot must be current, active, not retiring
        /// and frame-ready, or the result is null, with no fallback to other cells. Otherwise the
        /// result is the first current visible archive slot, preferring playing cells and then the
        /// lowest slot index.
        /// </summary>
        private PlaybackSlot? ResolveArchiveClockMaster()
        {
            var selectedCell = _viewModel.SelectedCell;
            if (!_archiveWallEnabled
                && selectedCell is { IsArchiveMode: true, IsVisibleInWall: true, Camera: not null }
                && _viewModel.Cells.Contains(selectedCell))
            {
                return _playbackSessions.Values.FirstOrDefault(x =>
                    x.IsArchive
                    && x.Cell.IsVisibleInWall
                    && x.ArchiveSessionVersion == x.Cell.ArchiveSessionVersion
                    && ReferenceEquals(x.Cell, selectedCell)
                    && x.Active is not null
                    && x.ArchiveRetirement is null
                    && x.Cell.ArchiveFrameReady);
            }
            return _playbackSessions.Values
                .Where(x => x.IsArchive
                            && x.Cell.IsVisibleInWall
                            && x.ArchiveSessionVersion == x.Cell.ArchiveSessionVersion)
                .OrderByDescending(x => x.Cell.IsArchivePlaying)
                .ThenBy(x => x.Slot)
                .FirstOrDefault();
        }

        #endregion

        #region Кат сеансов и обработка отказов

        /// <summary>
        /// Requesting the quality already pending does nothing. Any other pending session is
        /// discarded first, so at most one pending session exists per slot.
        /// </summary>
        private void BeginQualityHandover(PlaybackSlot slot, StreamQuality quality)
        {
            if (slot.Pending is not null && slot.Pending.Quality == quality) return;
            if (slot.Pending is not null)
            {
                var stale = slot.Pending;
                slot.Pending = null;
                _ = DisposeDecoderSessionAsync(stale);
            }
            slot.Cell.IsQualityTransitioning = true;
            slot.Cell.StatusLabel = "Подготовка " + QualityName(quality) + "…";
            slot.Pending = CreateDecoderSession(slot, quality, null, null, false, null, null, true);
        }

        /// <summary>
        /// Makes a pending session active once it has painted, which requires a non-null bitmap.
        /// Archive start, end, speed and direction move to the slot only when the handover belongs
        /// to this session. The cell switches to the new bitmap before the old session is disposed,
        /// so the picture never goes blank. Audio is rerouted last because archive audio follows
        /// Active.
        /// </summary>
        private void PromotePendingSession(PlaybackSlot slot, DecoderSession session)
        {
            if (!ReferenceEquals(slot.Pending, session) || session.Bitmap is null) return;
            // Архивный speed-handover: pending стал активным, архивные поля слота
            // переехали под него, а старый декодер закрывается с проигрывателем.
            var handover = slot.ArchiveHandover;
            var retiring = slot.Active;
            slot.Active = session;
            slot.Pending = null;
            if (slot.IsArchive && ReferenceEquals(handover?.Session, session))
            {
                slot.ArchiveStartUtc = handover!.StartUtc;
                slot.ArchiveEndUtc = handover.EndUtc;
                slot.ArchiveSpeed = handover.Speed;
                slot.ArchiveDirection = handover.Direction;
                slot.ArchiveHandover = null;
            }
            slot.Cell.Frame = session.Bitmap;
            slot.Cell.Quality = session.Quality;
            slot.Cell.IsPlaying = true;
            slot.Cell.IsPreviewFrame = false;
            MarkCellConnectionRestored(slot.Cell);
            slot.Cell.IsQualityTransitioning = false;
            slot.Cell.StatusLabel = slot.IsArchive
                ? (slot.Cell.IsServerArchiveMode ? "Архив сервера" : "Архив устройства")
                : "Живое видео";
            ApplyTelemetry(slot.Cell, session.Telemetry);
            if (retiring is not null) _ = DisposeDecoderSessionAsync(retiring);
            UpdateAudioRouting();
        }

        /// <summary>
        /// Recomputes which slot is heard. Every per-slot live decoder and every pending decoder
        /// has audio turned off, and an archive slot's active decoder carries its audio when its
        /// route key is non-null. Live audio instead comes from one dedicated low-quality decoder.
        /// When several slots resolve a key, the last one enumerated wins. Gain is applied on every
        /// call, but the route is rebuilt only when the key changes.
        /// </summary>
        private void UpdateAudioRouting()
        {
            string? selectedKey = null;
            PlaybackSlot? liveSlot = null;
            PlaybackSlot? selectedSlot = null;
            foreach (var slot in _playbackSessions.Values)
            {
                var routeKey = CameraAudioRoute.Resolve(
                    slot.CameraId, slot.Cell.IsAudioEnabled, slot.IsArchive,
                    slot.ArchiveSessionVersion, _archivePlaying,
                    slot.ArchiveDirection, slot.ArchiveSpeed,
                    slot.Cell.IsArchiveWaitingForRecord);
                var selectedLive = routeKey is not null && !slot.IsArchive;
                var selectedArchive = routeKey is not null && slot.IsArchive;
                if (slot.LiveActive is not null) slot.LiveActive.AudioEnabled = false;
                if (slot.LivePending is not null) slot.LivePending.AudioEnabled = false;
                if (slot.Active is not null) slot.Active.Decoder.AudioEnabled = selectedArchive;
                if (slot.Pending is not null) slot.Pending.Decoder.AudioEnabled = false;
                if (selectedLive)
                {
                    liveSlot = selectedSlot = slot;
                    selectedKey = routeKey;
                }
                else if (selectedArchive)
                {
                    liveSlot = null;
                    selectedSlot = slot;
                    selectedKey = routeKey;
                }
            }
            if (selectedSlot is not null)
                _audioOutput.SetGain(selectedSlot.Cell.AudioGainDb);

            if (string.Equals(_audioRouteKey, selectedKey, StringComparison.Ordinal)) return;
            _audioRouteKey = selectedKey;
            // A live route gets a fresh Guid suffix, so audio from a retiring live decoder cannot
            // write into the new route. Archive keys are used unchanged.
            var route = liveSlot is null ? selectedKey : selectedKey + ":" + Guid.NewGuid().ToString("N");
            _audioOutput.SetRoute(route);
            var retiring = _liveAudioDecoder;
            _liveAudioDecoder = null;
            if (retiring is not null)
            {
                // The old live decoder is muted before disposal starts, so it stops writing to the
                // mixer at once.
                retiring.AudioEnabled = false;
                _ = retiring.DisposeAsync();
            }
            if (liveSlot is not null)
            {
                var live = liveSlot;
                // The URI factory captures the slot's camera, so the address is built through the
                // connection whenever the decoder requests it.
                var decoder = new LibAvVideoDecoder(live.CameraId, StreamQuality.Main,
                    () => _connection.BuildMediaUri(live.CameraId, StreamQuality.Main),
                    true, true, 0, false, 1, false, true, false, null, null, null);
                decoder.AudioFrameReady += frame => _audioOutput.Write(frame, route);
                decoder.AudioEnabled = true;
                _liveAudioDecoder = decoder;
            }
        }

        /// <summary>Громкость каждой выбранной камеры независима; ручной жест мгновенно меняет микшер.</summary>
        private void AudioGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only a slider bound to an audio-enabled cell changes the mixer gain.
            if (sender is Slider { DataContext: CameraCellViewModel { IsAudioEnabled: true } })
                _audioOutput.SetGain(e.NewValue);
        }

        /// <summary>Wheel adjusts volume; it does not scroll the wall where the pointer happens to be.</summary>
        private void AudioGain_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch moves the value by one unit by its sign; for example, a delta of
            // 120 adds 1, clamped to the slider's range.
            if (sender is Slider slider)
                slider.Value = Math.Clamp(slider.Value + Math.Sign(e.Delta), slider.Minimum, slider.Maximum);
            e.Handled = true;
        }

        /// <summary>
        /// Releases the pending frame before disposal and again in finally. A frame queued by a
        /// callback during disposal is therefore also returned, even when DisposeAsync throws.
        /// </summary>
        private static async Task DisposeDecoderSessionAsync(DecoderSession session)
        {
            session.ReleasePendingFrame();
            try { await session.Decoder.DisposeAsync(); }
            finally { session.ReleasePendingFrame(); }
        }

        #endregion
    }
}
