/*
 * Handles remote clearing of the wall, applies pushed stream, motion and recording states to the
 * camera cells, and rebuilds the map from slot index to playback slot. Motion and recording
 * messages are cached per camera so that a cell bound to that camera later can replay them.
 * RebuildSubscriptionsAsync runs under _playbackGate and is abandoned if the operator workspace
 * version changes while it waits. It treats every current slot as obsolete and removes each one it
 * reuses from that list. It then creates slots for the remaining cells, configures their decoders,
 * and disposes whatever is still obsolete. CanRetainPlaybackSlotV2 decides reuse, and
 * CreateArchiveCursorRequest derives the calendar time of a cursor request.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
/// <summary>
/// Clears every cell, selects the first cell (or null on an empty wall), and drops the active
/// workstation view and favourite. It then rebuilds playback from the cleared cell state and saves
/// the workspace only after that rebuild has finished.
/// </summary>
internal async Task ClearRemoteViewAsync()
{
    _pendingRestoredViewSelection = null;
    DeactivatePtz3dMode();
    foreach (var cell in _viewModel.Cells)
    {
        ClearCellState(cell);
    }
    _viewModel.SelectedCell = _viewModel.Cells.FirstOrDefault();
    _viewModel.RefreshLayoutMembership();
    _viewModel.RefreshActiveStreams();
    _activeWorkstationViewId = null;
    _viewModel.SelectedFavoriteView = null;
    _viewModel.FooterStatus = "Монитор очищен удалённо";
    await RebuildSubscriptionsAsync();
    PersistWorkspaceNow();
}

private void ApplyStreamState(StreamStateMessage state)
{
    // The camera-level state is applied for every cell of the camera. The labels and flags below
    // change only on cells that show this exact quality, so a cell of the same camera at another
    // quality keeps its own status.
    _viewModel.ApplyCameraStreamState(state.CameraId, state.State);
    foreach (var cell in _viewModel.Cells.Where(x => x.Camera?.Id == state.CameraId && x.Quality == state.Quality))
    {
        // An unknown state string falls back to the connecting label, the same as "starting".
        cell.StatusLabel = state.State switch
        {
            "live" => "Живое видео",
            "starting" => "Подключение…",
            "reconnecting" or "error" => "Нет подключения",
            _ => "Подключение…",
        };
        // "starting" and unknown states change only the label. Only "live" restores the
        // connection, and only "reconnecting" or "error" stops playback and schedules the
        // lost-connection handling.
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

private void ApplyMotionState(MotionStateMessage state)
{
    // The last message for a camera replaces the earlier one, so ApplyCachedMotionState always
    // replays the latest known motion state.
    _motionStates[state.CameraId] = state;
    foreach (var cell in _viewModel.Cells.Where(x => x.Camera?.Id == state.CameraId))
    {
        cell.SetMotionState(state.Active);
    }
}

private void ApplyRecordingState(RecordingStateMessage state)
{
    _recordingStates[state.CameraId] = state;
    foreach (var cell in _viewModel.Cells.Where(x => x.Camera?.Id == state.CameraId))
    {
        cell.SetRecordingState(state);
        // Any recording-state message for the camera settles a pending manual recording request on
        // every cell showing it.
        cell.IsManualRecordingPending = false;
    }
}

private void ApplyCachedMotionState(CameraCellViewModel cell)
{
    // With no camera or no cached message, the cell's current motion state stays as it is.
    if (cell.Camera is not null && _motionStates.TryGetValue(cell.Camera.Id, out var state))
    {
        cell.SetMotionState(state.Active);
    }
}

private void ApplyCachedRecordingState(CameraCellViewModel cell)
{
    // Unlike ApplyRecordingState, the replay leaves IsManualRecordingPending untouched.
    if (cell.Camera is not null && _recordingStates.TryGetValue(cell.Camera.Id, out var state))
    {
        cell.SetRecordingState(state);
    }
}
async Task RebuildSubscriptionsAsync(bool workspaceRestore = false)
{
    // During a workspace switch only the restore call itself may rebuild. The version is captured
    // before waiting on the gate so that a switch during the wait can be detected afterwards.
    if (_operatorWorkspaceSwitching && !workspaceRestore) return;
    var workspaceVersion = _operatorWorkspaceVersion;
    PruneArchiveCursorRequests();
    // Stepped archive frames are dropped for cells that left the wall or archive mode, or whose
    // camera or archive source no longer matches the stored frame. ToArray allows removal while
    // iterating.
    foreach (var cell in _steppedArchiveFrames.Keys.Where(cell =>
        !_viewModel.Cells.Contains(cell) ||
        !cell.IsArchiveMode ||
        cell.Camera?.Id != _steppedArchiveFrames[cell].CameraId ||
        cell.ArchiveSourceKey != _steppedArchiveFrames[cell].SourceKey).ToArray())
        _steppedArchiveFrames.Remove(cell);
    await _playbackGate.WaitAsync();
    try
    {
        // The same checks are repeated after acquiring the gate, because another switch may have
        // begun while this call was waiting.
        if (workspaceVersion != _operatorWorkspaceVersion || (_operatorWorkspaceSwitching && !workspaceRestore)) return;
        if (!IsMonitorEnabled || _hardwareWallActive)
        {
            await StopPlaybackCoreAsync(true);
            return;
        }

        // Without media readiness, only live cells are marked stopped and scheduled as lost.
        // Archive cells keep their status before all playback is stopped.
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

        SetEstimatedCellWidths();
        RefreshArchiveWallMode();
        var keepFullscreenLayout = _layoutBeforeFullscreen?.KeepConnectionsOpen ?? false;
        // The product is clamped to 1..64. For example, 3 rows by 4 columns give 12, so slots 0–11
        // qualify; 0 rows give 1; 10 by 10 give 64.
        var layoutCapacity = Math.Clamp(_viewModel.Rows * _viewModel.Columns, 1, 64);
        // Archive cells are always included, even when hidden. Live cells need to be visible and
        // within capacity. The fullscreen keep-connections setting can admit every cell that has a
        // camera.
        var cells = _viewModel.Cells
            .Where(x => x.Camera is not null && (x.IsArchiveMode
                || (x.IsVisibleInWall && (keepFullscreenLayout || x.Slot < layoutCapacity))
                || (keepFullscreenLayout && _settings.KeepLayoutConnectionsInFullscreen)))
            .ToArray();
        // Every current slot starts out as obsolete. Each reused slot is removed from this list,
        // and whatever is left at the end is reset and disposed. Distinct keeps a slot object
        // stored under several keys from being handled twice.
        var obsoleteSlots = _playbackSessions.Values
            .Distinct()
            .ToList();
        var slots = new Dictionary<int, PlaybackSlot>();
        foreach (var cell in cells)
        {
            ApplyCachedMotionState(cell);
            var cameraId = cell.Camera!.Id;
            // Archive cells always request the sub stream, whatever the live quality rules would
            // choose.
            var desiredQuality = cell.IsArchiveMode
                ? StreamQuality.Sub
                : ResolveDesiredQuality(cell);
            cell.RequestedQuality = desiredQuality;
            if (cell.IsArchiveMode && !cell.IsVisibleInWall)
            {
                // A hidden archive cell keeps its position through a placeholder and skips both
                // the reuse path and the new-decoder path below.
                slots[cell.Slot] = CreateArchiveVisibilityPlaceholder(cell);
                continue;
            }
            if (cell.IsArchiveMode && _archiveWallEnabled && IsKnownWallGap(cell, ArchiveWallCalendar) && HasPendingArchiveCalendarRequest(cell))
            {
                // Известный разрыв стены: ячейка ждёт записи и не открывает
                // декодер "между записями".
                cell.IsArchiveWaitingForRecord = true;
                // The slot gets a one-minute window at the wall calendar time. Because
                // IsArchiveWaitingForRecord is set, the configuration pass keeps it without a
                // decoder.
                slots[cell.Slot] = new PlaybackSlot(
                    cell.Slot, cameraId, cell, true, cell.ArchiveSessionVersion,
                    ArchiveWallCalendar,
                    ArchiveWallCalendar.AddMinutes(1), _archiveSpeed, _archiveDirection);
                continue;
            }

            // The cell is returning from a visibility suspension. Bumping the session version and
            // recording a new calendar request makes it start from the current wall time. The
            // suspended slot itself is never retained by CanRetainPlaybackSlotV2.
            if (cell.IsArchiveMode && obsoleteSlots.Any(item => ReferenceEquals(item.Cell, cell) && item.ArchiveSuspendedForVisibility))
            {
                cell.ArchiveSessionVersion++;
                RecordArchiveCalendarRequest(cell, ArchiveWallCalendar);
                cell.ArchiveFrameReady = false;
                cell.IsArchiveWaitingForRecord = IsKnownWallGap(cell, ArchiveWallCalendar);
            }

            // Reuse first prefers a slot at the same index with the same camera and mode.
            var existing = obsoleteSlots.FirstOrDefault(x => x.Slot == cell.Slot &&
                x.CameraId == cameraId && x.IsArchive == cell.IsArchiveMode &&
                CanRetainPlaybackSlotV2(x, cell));
            // While replacement is deferred, the cell's old slot is held, or a one-minute
            // placeholder is created at the archive cursor. It is attached to the camera's pending
            // retirement and flagged for a transport rebuild. The configuration pass skips it, and
            // CanRetainPlaybackSlotV2 later refuses it, so a fresh slot is built once the
            // retirement has finished.
            if (BufferedRecorderArchiveFailSafe.MustDeferReplacement(
                    cell.IsArchiveMode && cell.ArchiveSourceKey.Equals(
                        "dahua_device", StringComparison.OrdinalIgnoreCase),
                    cameraId, _bufferedArchiveRetirements))
            {
                var held = obsoleteSlots.FirstOrDefault(item => item.IsArchive && item.CameraId == cameraId && ReferenceEquals(item.Cell, cell));
                if (held is not null) obsoleteSlots.Remove(held);
                held ??= new PlaybackSlot(cell.Slot, cameraId, cell, true,
                    cell.ArchiveSessionVersion, _archiveCursorUtc,
                    _archiveCursorUtc.AddMinutes(1),
                    _archiveSpeed, _archiveDirection);
                held.Slot = cell.Slot;
                held.ArchiveSessionVersion = cell.ArchiveSessionVersion;
                held.ArchiveRetirement = _bufferedArchiveRetirements[cameraId];
                held.ForceArchiveTransportRebuild = true;
                slots[cell.Slot] = held;
                cell.IsArchiveMediaLoading = false;
                cell.StatusLabel = "Закрытие архива не завершено · повторите открытие после завершения";
                continue;
            }
            // Only a retirement that completed successfully is removed from the map.
            if (_bufferedArchiveRetirements.TryGetValue(cameraId, out var retirement) && retirement.IsCompletedSuccessfully)
                _bufferedArchiveRetirements.Remove(cameraId);
            // The fallback ignores the slot index, so a camera moved to another tile keeps its
            // decoder.
            existing ??= obsoleteSlots.FirstOrDefault(x => x.CameraId == cameraId && x.IsArchive == cell.IsArchiveMode &&
                CanRetainPlaybackSlotV2(x, cell));
            if (existing is not null)
            {
                obsoleteSlots.Remove(existing);
                var previousCell = existing.Cell;
                existing.Slot = cell.Slot;
                existing.Cell = cell;
                // A buffered recorder reader is reused across session versions. It is re-seeked in
                // place, in the navigation domain when it uses the relative recorder clock and in
                // the calendar domain otherwise.
                if (existing.IsArchive && existing.ArchiveSessionVersion != cell.ArchiveSessionVersion
                    && (existing.Active?.Decoder.IsBufferedRecorderArchive ?? false))
                {
                    // The buffered recorder reader is kept: a fresh seek generation
                    // refreshes it in place instead of rebuilding the transport.
                    var request = ResolveArchiveCursorRequest(cell, existing);
                    existing.ArchiveSessionVersion = cell.ArchiveSessionVersion;
                    existing.ArchiveDirection = _archiveDirection;
                    existing.ArchiveSpeed = _archiveSpeed;
                    existing.Active.ResetArchivePresentation();
                    UpdateBufferedArchiveRange(existing.Active.Decoder, cell);
                    if (request.Domain == ArchiveCursorDomain.Navigation && existing.Active.Decoder.UsesRelativeRecorderArchiveClock)
                        existing.Active.Decoder.SeekArchiveNavigation(request.CursorUtc, _archiveDirection, _archivePlaying);
                    else existing.Active.Decoder.SeekArchive(request.CalendarUtc, _archiveDirection, _archivePlaying);
                    existing.Active.Decoder.MediaPlaybackRate = _archiveSpeed;
                    BindArchiveCursorRequestToSession(existing, existing.Active);
                }
                // The frame is taken from the live bitmap first, then the active decoder's bitmap,
                // then the previous cell's frame. That last case copies the playing flag instead
                // of forcing it on.
                if (existing.LiveActive?.Bitmap is { } returnedLive)
                {
                    cell.Frame = returnedLive;
                    cell.Quality = existing.LiveActive.Quality;
                    cell.IsPlaying = true;
                    cell.IsPreviewFrame = false;
                    MarkCellConnectionRestored(cell);
                    ApplyTelemetry(cell, existing.LiveActive.Telemetry);
                }
                else if (existing.Active?.Bitmap is { } existingBitmap)
                {
                    cell.Frame = existingBitmap;
                    cell.Quality = existing.Active.Quality;
                    cell.IsPlaying = true;
                    cell.IsPreviewFrame = false;
                    MarkCellConnectionRestored(cell);
                    ApplyTelemetry(cell, existing.Active.Telemetry);
                }
                else if (previousCell.Frame is { } previousFrame)
                {
                    // Пустой декодер ручного архива не должен очищать текущий кадр.
                    cell.Frame = previousFrame;
                    cell.Quality = previousCell.Quality;
                    cell.IsPlaying = previousCell.IsPlaying;
                    cell.IsPreviewFrame = previousCell.IsPreviewFrame;
                    if (cell.IsPlaying)
                    {
                        MarkCellConnectionRestored(cell);
                    }
                }
                slots[cell.Slot] = existing;
                continue;
            }

            // Снимок времени берется только для нового архивного декодера.
            var requestedArchive = obsoleteSlots.FirstOrDefault(item => item.IsArchive && item.CameraId == cameraId && ReferenceEquals(item.Cell, cell));
            var archiveRequest = ResolveArchiveCursorRequest(cell, requestedArchive);
            var archiveStartUtc = cell.IsArchiveMode ? archiveRequest.CalendarUtc : _archiveCursorUtc;
            var archive = cell.IsArchiveMode ? cell.ArchiveSegments.FirstOrDefault(x => archiveStartUtc >= x.StartUtc && archiveStartUtc < x.EndUtc) : null;
            // Without a recorded segment covering the start time, the end time is start plus one
            // minute. For example, a start of 10:00:30 outside every segment gives 10:01:30.
            var archiveEndUtc = archive is null ? archiveStartUtc.AddMinutes(1)
                : cell.IsServerArchiveMode ? ResolvePrefetchedServerArchiveBoundaryV2(cell.ArchiveSegments, archive, _archiveDirection)
                : ResolveDeviceArchiveBoundaryV2(archive, _archiveDirection);
            existing = new PlaybackSlot(cell.Slot, cameraId, cell, cell.IsArchiveMode, cell.ArchiveSessionVersion,
                archiveStartUtc,
                archiveEndUtc,
                _archiveSpeed, _archiveDirection);
            if (!cell.IsArchiveMode)
            {
                // Не дублируем один скачанный JPEG по числу ячеек.
                var sharedFrame = _lastFrames.FirstOrDefault(x => x.Key.CameraId == cameraId && x.Key.Quality == desiredQuality);
                if (sharedFrame.Value is null)
                {
                    sharedFrame = _lastFrames.FirstOrDefault(x => x.Key.CameraId == cameraId);
                }

                if (sharedFrame.Value is not null)
                {
                    cell.Frame = sharedFrame.Value;
                    cell.Quality = sharedFrame.Key.Quality;
                    cell.IsPlaying = false;
                    cell.IsPreviewFrame = true;
                }
            }
            slots[cell.Slot] = existing;
        }

        // The session map is replaced as a whole, so any index left out of slots is gone.
        _playbackSessions.Clear();
        foreach (var pair in slots) _playbackSessions[pair.Key] = pair.Value;
        var obsoleteRevisionSnapshot = obsoleteSlots.ToArray();
        // Sessions that an obsolete slot owns as an archive retirement are excluded, so they are
        // not disposed a second time here.
        var obsoleteSessions = obsoleteRevisionSnapshot
            .SelectMany(x => x.AllSessions()).Distinct()
            .Where(session => !IsOwnedArchiveRetirement(obsoleteRevisionSnapshot, session)).ToArray();
        var obsoleteLiveSubscriptions = obsoleteRevisionSnapshot
            .SelectMany(x => x.AllLiveSubscriptions()).Distinct().ToArray();
        foreach (var item in obsoleteSlots)
        {
            // Cells that are still displayed keep their frame. Only cells dropped from the set are
            // reset.
            if (cells.Contains(item.Cell)) continue;
            // A removed layout cell is gone. Keeping its frame can freeze the last
            // image forever because no later live/empty refresh owns it.
            item.Cell.Frame = null;
            item.Cell.IsPlaying = false;
            item.Cell.IsQualityTransitioning = false;
            item.Cell.StatusLabel = "Остановлено";
            item.Cell.TelemetryLabel = string.Empty;

        }

        // Удаляем только кэш камер, выведенных из показа.
        var wantedCameraIds = cells.Select(x => x.Camera!.Id).ToHashSet();
        // Cached frames are dropped only for cameras no cell shows any more, so a camera moved
        // between cells keeps its preview.
        foreach (var key in _lastFrames.Keys.Where(x => !wantedCameraIds.Contains(x.CameraId)).ToArray())
            _lastFrames.Remove(key);

        foreach (var slot in slots.Values.Where(x => !x.ArchiveSuspendedForVisibility))
        {
            // A null retirement compares as null, not false, so slots without a retirement
            // continue.
            if (slot.ArchiveRetirement?.IsCompletedSuccessfully == false)
            {
                continue;
            }
            var quality = slot.Cell.RequestedQuality;
            if (!slot.IsArchive)
            {
                EnsureSharedLiveSlot(slot, quality);
                continue;
            }

            // Готовый архивный кадр должен оставаться виден на паузе
            // и при ожидании записи.
            if (slot.IsArchive && (slot.Cell.IsArchiveWaitingForRecord ||
                (!_archivePlaying && slot.Cell.ArchiveFrameReady)))
            {
                slot.Cell.IsArchivePlaying = false;
                slot.Cell.IsArchiveMediaLoading = false;
                slot.Cell.StatusLabel = slot.Cell.IsArchiveWaitingForRecord ? "Ожидание записи" : "Архив: пауза";
                continue;
            }

            if (slot.Active is null)
            {
                // The transition flag is set only when an old frame exists at a different quality.
                slot.Cell.IsQualityTransitioning = slot.Cell.Frame is not null && slot.Cell.Quality != quality;
                slot.Active = CreateDecoderSession(slot, quality, null, null, !_archivePlaying, null, null, true);
                BindArchiveCursorRequestToSession(slot, slot.Active);
            }
            else if (slot.Active.Quality != quality)
                BeginQualityHandover(slot, quality);
            else
            {
                slot.Cell.IsQualityTransitioning = slot.Active.Bitmap is null &&
                    slot.Cell.Frame is not null && slot.Cell.Quality != quality;
                // A pending session that is not the archive handover's session is stale. It is
                // detached first and then disposed without awaiting.
                if (slot.Pending is not null
                    && !ReferenceEquals(slot.ArchiveHandover?.Session, slot.Pending))
                {
                    var staleHandover = slot.Pending;
                    slot.Pending = null;
                    _ = DisposeDecoderSessionAsync(staleHandover);
                }
            }

            {
                // Server archive cells take their playback rate from the cell. Every session gets
                // the visibility, frame rate and size of the cell.
                var presentationActive = slot.Cell.IsVisibleInWall;
                foreach (var session in slot.AllSessions())
                {
                    if (slot.IsArchive && slot.Cell.IsServerArchiveMode)
                    {
                        slot.ArchiveSpeed = slot.Cell.ArchiveSpeed;
                        session.Decoder.MediaPlaybackRate = slot.Cell.ArchiveSpeed;
                    }
                    // Presentation is disabled while the tile is not visible in the wall.
                    session.Decoder.PresentationEnabled = presentationActive;
                    session.Decoder.PresentationFramesPerSecond =
                        ResolvePresentationFramesPerSecond(slot.Cell);
                    ApplyPresentationSize(session.Decoder, slot.Cell);
                }
                if (!presentationActive)
                {
                    // A hidden archive decoder must not retain (or render) its old keyframe.
                    foreach (var session in slot.AllSessions()) session.ReleasePendingFrame();
                }
            }
        }

        // Disposal of every obsolete session starts here at once. The dictionary maps each session
        // to its task so the fail-safe below can pick those tasks out.
        var retirements = obsoleteSessions.ToDictionary(session => session,
            DisposeDecoderSessionAsync);
        // For hidden archive slots, the disposal of buffered recorder sessions is combined into
        // the camera's retirement entry. A later rebuild for that camera then defers replacement
        // until that entry completes.
        foreach (var item in obsoleteSlots.Where(item => item.IsArchive && !item.Cell.IsVisibleInWall))
        {
            var failSafeTasks = item.AllSessions()
                .Where(session => session.Decoder.IsBufferedRecorderArchive && retirements.ContainsKey(session))
                .Select(session => retirements[session])
                .ToArray();
            if (failSafeTasks.Length > 0)
            {
                _bufferedArchiveRetirements.TryGetValue(item.CameraId, out var prior);
                _bufferedArchiveRetirements[item.CameraId] = BufferedRecorderArchiveFailSafe.CombineRetirements(
                    prior, Task.WhenAll(failSafeTasks));
            }
        }
        // Disposal is awaited while still holding the gate, so the next rebuild starts only after
        // these sessions have closed.
        await Task.WhenAll(retirements.Values);
        // Closed tiles also dispose their live subscriptions immediately.
        await Task.WhenAll(obsoleteLiveSubscriptions.Select(x => x.DisposeAsync().AsTask()));
    }
    finally
    {
        // The gate is released on every path, including the early returns. Audio routing and the
        // archive toggle are updated after each attempt.
        _playbackGate.Release();
        UpdateAudioRouting();
        UpdateGlobalArchiveToggleStateV2();
    }
}

// A new archive-session version for the same cell normally needs a new slot.
// A buffered recorder archive is the exception and keeps its reader.
static bool CanRetainPlaybackSlotV2(PlaybackSlot candidate, CameraCellViewModel cell)
{
    // Live slots are always retainable here, because the caller already matches camera and mode.
    if (!cell.IsArchiveMode)
    {
        return true;
    }
    // An archive slot is refused if it is suspended, marked for a transport rebuild, bound to
    // another cell, or has a different source key (compared case-insensitively).
    if (candidate.ArchiveSuspendedForVisibility
        || candidate.ForceArchiveTransportRebuild
        || !ReferenceEquals(candidate.Cell, cell)
        || !candidate.ArchiveSourceKey.Equals(
            cell.ArchiveSourceKey, StringComparison.OrdinalIgnoreCase))
    {
        return false;
    }
    // Otherwise it is kept on an equal session version, or on any version when its active decoder
    // is a buffered recorder archive.
    return candidate.ArchiveSessionVersion == cell.ArchiveSessionVersion
        || (candidate.Active?.Decoder.IsBufferedRecorderArchive ?? false);
}

/// <summary>
/// The calendar time equals the cursor in the calendar domain or when there is no mapper. Otherwise
/// it is the mapper's result, so a navigation cursor of 00:05 mapped by a start of 09:00 would give
/// 09:05.
/// </summary>
private static ArchiveCursorRequest CreateArchiveCursorRequest(
    ArchiveCursorDomain domain,
    DateTimeOffset cursorUtc,
    Func<DateTimeOffset, DateTimeOffset>? navigationToCalendar = null)
    => new(domain, cursorUtc,
        domain == ArchiveCursorDomain.Calendar || navigationToCalendar is null
            ? cursorUtc
            : navigationToCalendar(cursorUtc));
}
