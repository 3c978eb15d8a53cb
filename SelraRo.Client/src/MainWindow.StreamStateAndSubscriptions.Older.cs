/*
 * Keeps the camera wall's cells in step with server stream, motion and recording messages, and
 * builds or tears down the playback behind each grid slot. Motion and recording messages are
 * cached per camera id so cells bound to a camera later can be given the last known state.
 * RebuildSubscriptionsAsync and StopPlaybackAsync both run under _playbackGate. The rebuild reuses
 * existing PlaybackSlot objects where it can, attaches shared live subscriptions or archive
 * decoder sessions, and disposes whatever was not reused. A live quality change goes through a
 * pending subscription that ApplySharedLiveFrame promotes to active when its first frame arrives.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using SelraRo.Client.Chat;
using SelraRo.Client.Facade;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.Views;
using SelraRo.Client.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SelraRo.Contracts;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only cells showing this camera at the message's quality get a new status, so a message for
    /// one quality leaves a cell on another quality untouched. "starting" and any unrecognised
    /// state both get the connecting label. "live" clears the connection-lost state, while
    /// "reconnecting" and "error" stop playback and schedule the lost indicator.
    /// </summary>
    private void ApplyStreamState(StreamStateMessage state)
    {
        // The camera-level state in the view model is updated for every message, whatever its
        // quality.
        _viewModel.ApplyCameraStreamState(state.CameraId, state.State);
        foreach (var cell in _viewModel.Cells.Where(x => x.Camera?.Id == state.CameraId && x.Quality == state.Quality))
        {
            cell.StatusLabel = state.State switch
            {
                "live" => "Живое видео",
                "starting" => "Подключение…",
                "reconnecting" or "error" => "Нет подключения",
                _ => "Подключение…"
            };
            if (state.State == "live")
            {
                MarkCellConnectionRestored(cell);
            }
            else if (state.State is "reconnecting" or "error")
            {
                cell.IsPlaying = false;
                ScheduleCellConnectionLost(cell);
            }
        }
    }

    /// <summary>
    /// The last message per camera overwrites the previous one, and ApplyCachedMotionState reads it
    /// back for cells bound later.
    /// </summary>
    private void ApplyMotionState(MotionStateMessage state)
    {
        _motionStates[state.CameraId] = state;
        foreach (var cell in _viewModel.Cells.Where(x => x.Camera?.Id == state.CameraId))
            cell.SetMotionState(state.Active);
    }

    private void ApplyRecordingState(RecordingStateMessage state)
    {
        _recordingStates[state.CameraId] = state;
        foreach (var cell in _viewModel.Cells.Where(x => x.Camera?.Id == state.CameraId))
        {
            cell.SetRecordingState(state);
            // Any recording message for the camera ends a pending manual-recording request on
            // every cell showing it.
            cell.IsManualRecordingPending = false;
        }
    }

    /// <summary>
    /// Does nothing when the cell has no camera or no motion message has been cached for it.
    /// </summary>
    private void ApplyCachedMotionState(CameraCellViewModel cell)
    {
        if (cell.Camera is not null && _motionStates.TryGetValue(cell.Camera.Id, out var state))
            cell.SetMotionState(state.Active);
    }

    /// <summary>
    /// Same lookup as the motion cache, using the recording cache instead.
    /// </summary>
    private void ApplyCachedRecordingState(CameraCellViewModel cell)
    {
        if (cell.Camera is not null && _recordingStates.TryGetValue(cell.Camera.Id, out var state))
            cell.SetRecordingState(state);
    }

    private async Task RebuildSubscriptionsAsync()
    {
        // The gate serialises rebuilds with StopPlaybackAsync. It is released in finally, and
        // audio routing and the archive toggle are refreshed even after an early return or an
        // exception.
        await _playbackGate.WaitAsync();
        try
        {
            // A disabled monitor or an active hardware wall tears everything down and blanks all
            // frames.
            if (!IsMonitorEnabled || _hardwareWallActive)
            {
                await StopPlaybackCoreAsync(true);
                return;
            }

            // When media is not ready, frames stay on screen (clearFrames false), but live cells
            // are marked not playing and shown as lost. Archive cells are left as they are.
            if (!_connection.IsMediaReady)
            {
                foreach (var cell in _viewModel.Cells.Where(x => x.Camera is not null && !x.IsArchiveMode))
                {
                    cell.IsPlaying = false;
                    ScheduleCellConnectionLost(cell);
                }
                await StopPlaybackCoreAsync(false);
                return;
            }

            // Estimate the target cell size before sessions are created or updated.
            SetEstimatedCellWidths();

            // While a fullscreen layout keeps connections open, cells beyond the grid capacity
            // stay subscribed.
            var keepFullscreenLayout = _layoutBeforeFullscreen?.KeepConnectionsOpen == true;
            // For example, a 3×3 grid gives capacity 9, so slots 0–8 qualify. A 10×10 grid is
            // capped at 64, and an empty grid still counts as 1.
            var layoutCapacity = Math.Clamp(_viewModel.Rows * _viewModel.Columns, 1, 64);
            var cells = _viewModel.Cells
                .Where(x => x.Camera is not null && (keepFullscreenLayout || x.Slot < layoutCapacity))
                .ToArray();

            // Every existing slot starts as obsolete. Each one matched to a cell is removed from
            // this list, and whatever remains is disposed at the end. Distinct prevents a slot
            // stored under several keys from being counted twice.
            var obsoleteSessions = _playbackSessions.Values.Distinct().ToList();
            var replacementSessions = new Dictionary<int, PlaybackSlot>();
            foreach (var cell in cells)
            {
                ApplyCachedMotionState(cell);
                var cameraId = cell.Camera!.Id;
                // Archive cells always request Preview quality.
                var desiredQuality = cell.IsArchiveMode ? StreamQuality.Preview : ResolveDesiredQuality(cell);
                cell.RequestedQuality = desiredQuality;

                // The first match looks for the same slot index, camera and mode. The fallback
                // accepts any slot for the same camera and mode, so a camera moved to another tile
                // keeps its running stream. For archive cells the session version must also match.
                var candidate = obsoleteSessions.FirstOrDefault(x =>
                                    x.Slot == cell.Slot && x.CameraId == cameraId && x.IsArchive == cell.IsArchiveMode &&
                                    (!cell.IsArchiveMode || x.ArchiveSessionVersion == cell.ArchiveSessionVersion))
                                ?? obsoleteSessions.FirstOrDefault(x =>
                                    x.CameraId == cameraId && x.IsArchive == cell.IsArchiveMode &&
                                    (!cell.IsArchiveMode || x.ArchiveSessionVersion == cell.ArchiveSessionVersion));

                if (candidate is not null)
                {
                    obsoleteSessions.Remove(candidate);
                    // The previous cell is captured before reassignment so its visible frame can
                    // be carried over below.
                    var previousCell = candidate.Cell;
                    candidate.Slot = cell.Slot;
                    candidate.Cell = cell;

                    // The reused cell takes its frame from the live active subscription first,
                    // then the archive decoder, then the old cell's picture, so a moved tile does
                    // not go blank.
                    if (candidate.LiveActive?.Bitmap is { } liveBitmap)
                    {
                        cell.Frame = liveBitmap;
                        cell.Quality = candidate.LiveActive.Quality;
                        cell.IsPlaying = true;
                        cell.IsPreviewFrame = false;
                        MarkCellConnectionRestored(cell);
                        ApplyTelemetry(cell, candidate.LiveActive.Telemetry);
                    }
                    else if (candidate.Active?.Bitmap is { } sessionBitmap)
                    {
                        cell.Frame = sessionBitmap;
                        cell.Quality = candidate.Active.Quality;
                        cell.IsPlaying = true;
                        cell.IsPreviewFrame = false;
                        MarkCellConnectionRestored(cell);
                        ApplyTelemetry(cell, candidate.Active.Telemetry);
                    }
                    else if (previousCell.Frame is { } visibleFrame)
                    {
                        cell.Frame = visibleFrame;
                        cell.Quality = previousCell.Quality;
                        cell.IsPlaying = previousCell.IsPlaying;
                        cell.IsPreviewFrame = previousCell.IsPreviewFrame;
                        if (cell.IsPlaying) MarkCellConnectionRestored(cell);
                    }
                }
                else
                {
                    // The archive segment containing the cursor is found with an inclusive start
                    // and an exclusive end. With no such segment, the session ends one minute
                    // after the cursor: a cursor at 12:00:30 gives 12:01:30.
                    var currentArchiveSegment = cell.IsArchiveMode
                        ? cell.ArchiveSegments.FirstOrDefault(x => _archiveCursorUtc >= x.StartUtc && _archiveCursorUtc < x.EndUtc)
                        : null;
                    var archiveEnd = currentArchiveSegment is null
                        ? _archiveCursorUtc.AddMinutes(1)
                        : cell.IsServerArchiveMode
                            ? ResolvePrefetchedServerArchiveBoundaryV2(cell.ArchiveSegments, currentArchiveSegment, _archiveDirection)
                            : ResolveDeviceArchiveBoundaryV2(currentArchiveSegment, _archiveDirection);
                    candidate = new PlaybackSlot(
                        cell.Slot,
                        cameraId,
                        cell,
                        cell.IsArchiveMode,
                        cell.ArchiveSessionVersion,
                        _archiveCursorUtc,
                        archiveEnd,
                        _archiveSpeed,
                        _archiveDirection);
                    if (!cell.IsArchiveMode)
                    {
                        // A live cell shows the last cached frame as a preview. It prefers the
                        // desired quality, then accepts any quality for that camera. IsPlaying
                        // stays false until real frames arrive.
                        var preview = _lastFrames.FirstOrDefault(x => x.Key.CameraId == cameraId && x.Key.Quality == desiredQuality);
                        if (preview.Value is null)
                            preview = _lastFrames.FirstOrDefault(x => x.Key.CameraId == cameraId);
                        if (preview.Value is not null)
                        {
                            cell.Frame = preview.Value;
                            cell.Quality = preview.Key.Quality;
                            cell.IsPlaying = false;
                            cell.IsPreviewFrame = true;
                        }
                    }
                }

                // Keyed by slot index, so a later cell with the same slot replaces an earlier
                // entry.
                replacementSessions[cell.Slot] = candidate;
            }

            // The shared map is cleared and refilled in place rather than replaced.
            _playbackSessions.Clear();
            foreach (var item in replacementSessions)
                _playbackSessions[item.Key] = item.Value;

            // Sessions and subscriptions of unmatched slots are collected and de-duplicated now,
            // and disposed only after the new sessions are configured.
            var playbackSlots = obsoleteSessions.ToArray();
            var obsoleteSessions2 = playbackSlots.SelectMany(x => x.AllSessions()).Distinct().ToArray();
            var obsoleteLiveSubscriptions = playbackSlots.SelectMany(x => x.AllLiveSubscriptions()).Distinct().ToArray();
            foreach (var session in playbackSlots)
            {
                // A leftover slot's cell is reset to the stopped state only if that cell is no
                // longer wanted. A cell that received another session keeps what was just set on
                // it.
                if (!cells.Contains(session.Cell))
                {
                    session.Cell.Frame = null;
                    session.Cell.IsPlaying = false;
                    session.Cell.IsQualityTransitioning = false;
                    session.Cell.StatusLabel = "Остановлено";
                    session.Cell.TelemetryLabel = string.Empty;
                }
            }

            // Cached last frames are dropped for cameras no longer shown on the wall.
            var wantedCameraIds = cells.Select(x => x.Camera!.Id).ToHashSet();
            foreach (var staleKey in _lastFrames.Keys.Where(x => !wantedCameraIds.Contains(x.CameraId)).ToArray())
                _lastFrames.Remove(staleKey);

            foreach (var session in replacementSessions.Values)
            {
                var quality = session.Cell.RequestedQuality;
                // Live slots are handed to EnsureSharedLiveSlot, and everything after this point
                // deals with archive slots only.
                if (!session.IsArchive)
                {
                    EnsureSharedLiveSlot(session, quality);
                    continue;
                }

                // An archive cell waiting for a recording, or paused with a frame already ready,
                // gets no decoder change. Only its flags and label are set.
                if (session.IsArchive && (session.Cell.IsArchiveWaitingForRecord || (!_archivePlaying && session.Cell.ArchiveFrameReady)))
                {
                    session.Cell.IsArchivePlaying = false;
                    session.Cell.IsArchiveMediaLoading = false;
                    session.Cell.StatusLabel = session.Cell.IsArchiveWaitingForRecord ? "Ожидание записи" : "Архив: пауза";
                    continue;
                }

                // The transition flag is raised when a frame of another quality is still on
                // screen.
                if (session.Active is null)
                {
                    session.Cell.IsQualityTransitioning = session.Cell.Frame is not null && session.Cell.Quality != quality;
                    session.Active = CreateDecoderSession(session, quality, null, null, !_archivePlaying, null, null, true);
                }
                else if (session.Active.Quality != quality)
                {
                    BeginQualityHandover(session, quality);
                }
                else
                {
                    // At the right quality, a leftover pending decoder is disposed, unless it is
                    // the session held by the archive handover.
                    session.Cell.IsQualityTransitioning = session.Active.Bitmap is null && session.Cell.Frame is not null && session.Cell.Quality != quality;
                    if (session.Pending is not null && session.ArchiveHandover?.Session != session.Pending)
                    {
                        var pendingToDispose = session.Pending;
                        session.Pending = null;
                        _ = DisposeDecoderSessionAsync(pendingToDispose);
                    }
                }

                // Visibility, frame rate and size are applied to every decoder of the slot,
                // pending ones included.
                var shouldPresentFrames = session.Cell.IsVisibleInWall;
                foreach (var decoder in session.AllSessions())
                {
                    // For server archive, the cell's speed is copied to both the slot and the
                    // decoder's media rate.
                    if (session.IsArchive && session.Cell.IsServerArchiveMode)
                    {
                        session.ArchiveSpeed = session.Cell.ArchiveSpeed;
                        decoder.Decoder.MediaPlaybackRate = session.Cell.ArchiveSpeed;
                    }

                    decoder.Decoder.PresentationEnabled = shouldPresentFrames;
                    decoder.Decoder.PresentationFramesPerSecond = ResolvePresentationFramesPerSecond(session.Cell);
                    ApplyPresentationSize(decoder.Decoder, session.Cell);
                }

                // Cells that are not visible release any frame still waiting for presentation.
                if (!shouldPresentFrames)
                {
                    // Hidden cells drop any frame still waiting for presentation.
                    foreach (var hiddenSession in session.AllSessions())
                        hiddenSession.ReleasePendingFrame();
                }
            }

            // Decoder sessions are disposed first, then live subscriptions, both while the gate is
            // still held.
            await Task.WhenAll(obsoleteSessions2.Select(x => DisposeDecoderSessionAsync(x)));
            await Task.WhenAll(obsoleteLiveSubscriptions.Select(x => x.DisposeAsync().AsTask()));
        }
        finally
        {
            _playbackGate.Release();
            UpdateAudioRouting();
            UpdateGlobalArchiveToggleStateV2();
        }
    }

    /// <summary>
    /// Gated entry point. RebuildSubscriptionsAsync calls the core directly because it already
    /// holds the gate.
    /// </summary>
    private async Task StopPlaybackAsync(bool clearFrames = true)
    {
        await _playbackGate.WaitAsync();
        try
        {
            await StopPlaybackCoreAsync(clearFrames);
        }
        finally
        {
            _playbackGate.Release();
        }
    }

    /// <summary>
    /// When clearFrames is true, every cell is blanked and its connection-lost state cleared. When
    /// it is false, frames stay visible.
    /// </summary>
    private async Task StopPlaybackCoreAsync(bool clearFrames)
    {
        if (clearFrames)
        {
            foreach (var cell in _viewModel.Cells)
            {
                cell.Frame = null;
                cell.IsPlaying = false;
                MarkCellConnectionRestored(cell);
                cell.IsQualityTransitioning = false;
            }
        }

        // Sessions are collected before the map is cleared, because afterwards nothing else refers
        // to them.
        var sessions = _playbackSessions.Values.SelectMany(x => x.AllSessions()).Distinct().ToArray();
        var liveSubscriptions = _playbackSessions.Values.SelectMany(x => x.AllLiveSubscriptions()).Distinct().ToArray();
        _playbackSessions.Clear();

        // The audio decoder is detached from the fields and the route cleared before disposal, so
        // routing no longer points at it.
        var audioDecoder = _liveAudioDecoder;
        _liveAudioDecoder = null;
        _audioRouteKey = null;
        _audioOutput.SetRoute(null);
        if (audioDecoder is not null)
        {
            audioDecoder.AudioEnabled = false;
            await audioDecoder.DisposeAsync();
        }

        // Pending frames are released before the decoder sessions are disposed.
        foreach (var session in sessions)
            session.ReleasePendingFrame();

        await Task.WhenAll(sessions.Select(x => DisposeDecoderSessionAsync(x)));
        await Task.WhenAll(liveSubscriptions.Select(x => x.DisposeAsync().AsTask()));
    }

    private void EnsureSharedLiveSlot(PlaybackSlot slot, StreamQuality quality)
    {
        // Presentation settings on both the active and pending subscriptions are refreshed first,
        // and each case below then works from them.
        var presentationFps = ResolvePresentationFramesPerSecond(slot.Cell);
        if (slot.LiveActive is not null)
        {
            slot.LiveActive.PresentationEnabled = slot.Cell.IsVisibleInWall;
            slot.LiveActive.PresentationFramesPerSecond = presentationFps;
            ApplyPresentationSize(slot.LiveActive, slot.Cell);
        }
        if (slot.LivePending is not null)
        {
            slot.LivePending.PresentationEnabled = slot.Cell.IsVisibleInWall;
            slot.LivePending.PresentationFramesPerSecond = presentationFps;
            ApplyPresentationSize(slot.LivePending, slot.Cell);
        }

        // Case 1: with no active subscription, one is created at the requested quality.
        if (slot.LiveActive is null)
        {
            slot.Cell.IsQualityTransitioning = slot.Cell.Frame is not null && slot.Cell.Quality != quality;
            slot.LiveActive = CreateLiveSubscription(slot, quality, pending: false);
            // The subscription may already carry a bitmap, in which case the cell is updated at
            // once.
            if (slot.LiveActive.Bitmap is not null) ApplySharedLiveFrame(slot, slot.LiveActive);
            return;
        }

        // Case 2: if the active subscription is at another quality, a pending one at the target
        // quality is created, and the active stream keeps showing until the pending one delivers a
        // frame. For example, active Preview with Main wanted creates a pending Main. If Main is
        // already pending, nothing changes.
        if (slot.LiveActive.Quality != quality)
        {
            if (slot.LivePending?.Quality == quality) return;
            // A pending subscription at yet another quality is disposed without awaiting.
            if (slot.LivePending is not null) _ = slot.LivePending.DisposeAsync();
            slot.Cell.IsQualityTransitioning = true;
            slot.Cell.StatusLabel = "Подготовка " + QualityName(quality) + "…";
            slot.LivePending = CreateLiveSubscription(slot, quality, pending: true);
            if (slot.LivePending.Bitmap is not null) ApplySharedLiveFrame(slot, slot.LivePending);
            return;
        }

        // Case 3: the active subscription already matches, so any pending subscription is
        // abandoned. For example, switching back to Preview before Main arrived lands here.
        if (slot.LivePending is not null)
        {
            _ = slot.LivePending.DisposeAsync();
            slot.LivePending = null;
        }
        if (slot.LiveActive.Bitmap is not null) ApplySharedLiveFrame(slot, slot.LiveActive);
    }

    private LiveStreamSubscription CreateLiveSubscription(PlaybackSlot slot, StreamQuality quality, bool pending)
    {
        // The PTZ flag is passed only when the cell's camera reports PTZ. A null camera counts as
        // false.
        var subscription = _monitorCoordinator.LiveStreams.Subscribe(slot.CameraId, quality, slot.Cell.Camera?.HasPtz == true);
        subscription.PresentationEnabled = slot.Cell.IsVisibleInWall;
        subscription.PresentationFramesPerSecond = ResolvePresentationFramesPerSecond(slot.Cell);
        ApplyPresentationSize(subscription, slot.Cell);
        // Every handler captures this slot. IsCurrentPlaybackSlot, checked here or inside
        // ApplySharedLiveFrame, stops events from a replaced slot reaching the cell.
        subscription.FrameUpdated += current =>
        {
            ApplySharedLiveFrame(slot, current);
        };
        subscription.TelemetryUpdated += current =>
        {
            if (!IsCurrentPlaybackSlot(slot)) return;
            if (ReferenceEquals(slot.LiveActive, current)) ApplyTelemetry(slot.Cell, current.Telemetry);
        };
        subscription.StateUpdated += current =>
        {
            if (!IsCurrentPlaybackSlot(slot)) return;
            // State changes of a pending subscription only keep the transition flag and label. The
            // cell's live status follows the active subscription alone.
            if (ReferenceEquals(slot.LivePending, current))
            {
                slot.Cell.IsQualityTransitioning = true;
                if (current.State == "reconnecting") slot.Cell.StatusLabel = "Подготовка " + QualityName(quality) + "…";
                return;
            }
            if (!ReferenceEquals(slot.LiveActive, current)) return;
            if (current.State == "live")
            {
                MarkCellConnectionRestored(slot.Cell);
            }
            else if (current.State is "reconnecting" or "error")
            {
                slot.Cell.IsPlaying = false;
                ScheduleCellConnectionLost(slot.Cell);
            }
            slot.Cell.StatusLabel = current.State is "reconnecting" or "error" ? "Нет подключения" : current.State == "live" ? "Живое видео" : "Подключение…";
            _viewModel.ApplyCameraStreamState(slot.CameraId, current.State);
        };
        // The initial label depends on whether the cell already shows a frame.
        slot.Cell.StatusLabel = slot.Cell.Frame is null ? "Подключение к медиасерверу…" : "Подготовка " + QualityName(quality) + "…";
        return subscription;
    }

    private void ApplySharedLiveFrame(PlaybackSlot slot, SelraRo.Client.Services.LiveStreamSubscription subscription)
    {
        // Frames for a slot that is no longer current, or events without a bitmap, are ignored.
        if (!IsCurrentPlaybackSlot(slot) || subscription.Bitmap is null) return;
        // The first frame from the pending subscription promotes it to active. The old active
        // subscription is disposed without awaiting, and audio routing is recomputed for the new
        // stream.
        if (ReferenceEquals(slot.LivePending, subscription))
        {
            var previous = slot.LiveActive;
            slot.LiveActive = subscription;
            slot.LivePending = null;
            _ = previous?.DisposeAsync();
            UpdateAudioRouting();
        }
        else if (!ReferenceEquals(slot.LiveActive, subscription)) return;

        slot.Cell.Frame = subscription.Bitmap;
        slot.Cell.Quality = subscription.Quality;
        slot.Cell.IsPlaying = true;
        slot.Cell.IsPreviewFrame = false;
        MarkCellConnectionRestored(slot.Cell);
        _viewModel.ApplyCameraStreamState(slot.CameraId, "live");
        // After a promotion the pending subscription is null, so the transition flag clears and
        // the live label returns.
        slot.Cell.IsQualityTransitioning = slot.LivePending is not null;
        slot.Cell.StatusLabel = slot.LivePending is null ? "Живое видео" : "Подготовка " + QualityName(slot.LivePending.Quality) + "…";
    }
}
