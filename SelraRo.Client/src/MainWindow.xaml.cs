/*
 * Keeps several archive camera cells on one shared wall clock and manages the operator workspace
 * tabs that save and restore the grid and archive position. RefreshArchiveWallMode decides whether
 * the wall is active and re-anchors every archive cell when it turns on or off. TickArchiveWall
 * then advances the shared cursor from elapsed time, but clamps it to what the decoders have
 * actually presented and jumps over gaps only when every member is waiting. Workspace code
 * captures the grid and archive state into `OperatorWorkspaceState`, retires playback before a
 * switch, and restores the saved archive clock fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using SelraRo.Client.Services;
using System.Collections.ObjectModel;
using SelraRo.Client.Models;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using CoreThread = System.Threading.Thread;
using WpfButton = System.Windows.Controls.Button;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// True when this cell should hold the wall at `at`: a known gap, a proven decoder gap, or an
    /// ended stream whose last picture sits at a segment edge. The last two checks apply only when
    /// the slot still belongs to this exact cell instance.
    /// </summary>
    private bool IsArchiveWallGap(
        SelraRo.Client.Models.CameraCellViewModel cell,
        DateTimeOffset at)
    {
        if (IsKnownWallGap(cell, at)) return true;
        if (!_playbackSessions.TryGetValue(cell.Slot, out var slot) || !ReferenceEquals(slot.Cell, cell))
            return false;
        // A proven hole reported by the decoder holds the wall; so does upstream EOF at the
        // rounded tail of the last presented picture.
        if (SelraRo.Client.Services.ArchiveWallClock.IsProvenGapWait(
            slot.Active?.Decoder.BufferedArchiveDiagnostics, at)) return true;
        var decoder = slot.Active;
        // With no picture presented yet, upstream EOF alone is not treated as a tail wait.
        if (decoder?.LastPresentedSourceUtc is not { } picture) return false;
        return decoder.Decoder.BufferedArchiveState == "ended" &&
            IsRoundedArchiveTail(cell, picture, at, _archiveDirection);
    }

    /// <summary>
    /// True when the cell's loaded ranges cover `at` and none of its segments does, so the gap is
    /// known rather than not yet loaded. Ranges and segments are half-open: a segment ending at
    /// 10:05 leaves 10:05 itself in the gap.
    /// </summary>
    private static bool IsKnownWallGap(
        SelraRo.Client.Models.CameraCellViewModel cell,
        DateTimeOffset at)
        => cell.LoadedArchiveRanges.Any(range => at >= range.Start && at < range.End) && !cell.HasRecordAt(at);

    /// <summary>
    /// The wall position in calendar time: the shared cursor itself in the calendar domain, and
    /// its calendar continuation while the cursor runs on a recorder's navigation clock.
    /// </summary>
    private DateTimeOffset ArchiveWallCalendar => _archiveCursorDomain == ArchiveCursorDomain.Navigation
        ? _archiveCalendarContinuationUtc ?? _archiveCursorUtc
        : _archiveCursorUtc;

    /// <summary>
    /// True when `at` lies beyond `picture` in the play direction and the picture sits within one
    /// second of the segment edge being played towards. Example, forward, segment
    /// 10:00:00–10:05:00, picture 10:04:59.5, at 10:04:59.9: the difference is positive, the
    /// picture is inside the widened segment, it is 0.5 s from the end, and at ≤ end, so true.
    /// </summary>
    private static bool IsRoundedArchiveTail(
        SelraRo.Client.Models.CameraCellViewModel cell,
        DateTimeOffset picture,
        DateTimeOffset at,
        int direction)
    {
        return (at - picture).Ticks * direction > 0 &&
            cell.ArchiveSegments.Any(segment =>
            {
                // The segment is widened by one second on each side so that a rounded picture time
                // still matches it.
                if (picture < segment.StartUtc.AddSeconds(-1) ||
                    picture > segment.EndUtc.AddSeconds(1))
                {
                    return false;
                }
                return direction <= 0
                    ? (picture - segment.StartUtc).Duration().TotalSeconds <= 1 && at >= segment.StartUtc
                    : (segment.EndUtc - picture).Duration().TotalSeconds <= 1 && at <= segment.EndUtc;
            });
    }

    private void PublishArchiveWallClock()
    {
        _archiveWallClock?.Publish(
            _archiveWallEnabled,
            ArchiveWallCalendar,
            _archivePlaying,
            _archiveSpeed,
            _archiveDirection);
    }

    private PlaybackSlot CreateArchiveVisibilityPlaceholder(
        SelraRo.Client.Models.CameraCellViewModel cell)
    {
        return new PlaybackSlot(
            cell.Slot,
            cell.Camera!.Id,
            cell,
            true,
            cell.ArchiveSessionVersion,
            ArchiveWallCalendar,
            ArchiveWallCalendar.AddMinutes(1),
            _archiveSpeed,
            _archiveDirection)
        {
            ArchiveSuspendedForVisibility = true
        };
    }

    /// <summary>
    /// Finds the nearest recording edge beyond `cursor` across all visible archive cells. Backward
    /// returns the latest playable tail among segments ending at or before the cursor. Forward
    /// returns the earliest start strictly after it. It returns null when nothing qualifies.
    /// </summary>
    private static DateTimeOffset? NextVisibleArchiveRecord(
        IEnumerable<SelraRo.Client.Models.CameraCellViewModel> cells,
        DateTimeOffset cursor,
        int direction)
    {
        var segments = cells.Where(cell =>
            cell.IsArchiveMode && cell.IsVisibleInWall && cell.Camera != null)
            .SelectMany(cell => cell.ArchiveSegments).ToArray();
        if (direction <= 0)
        {
            return segments.Where(segment => segment.EndUtc <= cursor)
                .Select(segment => (DateTimeOffset?)PlayableArchiveTailV2(segment)).Max();
        }
        return segments.Where(segment => segment.StartUtc > cursor)
            .Select(segment => (DateTimeOffset?)segment.StartUtc).Min();
    }

    /// <summary>
    /// Recomputes wall membership from the visible archive cells that have a camera; the wall is on
    /// only with two or more members. When the mode flips, every archive cell is restarted at the
    /// calendar position captured before the flag changes.
    /// </summary>
    private void RefreshArchiveWallMode()
    {
        _archiveWallClock ??= new SelraRo.Client.Services.ArchiveWallClock();
        var members = _viewModel.Cells
            .Where(cell => cell.IsArchiveMode && cell.IsVisibleInWall && cell.Camera != null)
            .Select(cell => (cell, cell.Camera!.Id, cell.ArchiveSourceKey))
            .ToArray();
        // Any change in membership, including a changed source key, bumps the request version so
        // that older calendar requests no longer match. The first call, with no earlier members,
        // does not bump it.
        if (_archiveWallMembers != null
            && !_archiveWallMembers.SequenceEqual(members)) _archiveCalendarRequestVersion++;
        _archiveWallMembers = members;
        var enabled = members.Length > 1;
        if (enabled != _archiveWallEnabled)
        {
            var previous = ArchiveWallCalendar;
            _archiveWallEnabled = enabled;
            SetArchiveCalendarCursor(previous);
            RestartArchiveClock();
            foreach (var cell in _viewModel.Cells.Where(cell => cell.IsArchiveMode))
            {
                cell.ArchiveCursorUtc = previous;
                cell.ArchiveSessionVersion++;
                // A fresh session version plus a recorded request means TickArchiveWall holds the
                // clock until this cell's media answers.
                RecordArchiveCalendarRequest(cell, previous);
                cell.IsArchiveWaitingForRecord = IsKnownWallGap(cell, previous);
                // Frames parked by the previous calendar may sit on its left side, so without this
                // hide the wall shows a picture outside its own playing range. The stream keeps
                // running; the next fetch uses the new calendar, so nothing is lost for good.
                if (cell.IsVisibleInWall) cell.ArchiveFrameReady = false;
            }
        }
        PublishArchiveWallClock();
    }

    /// <summary>
    /// Moves the shared archive cursor one tick forward in time. The clock is kept as a base
    /// position plus the moment it started, and it is re-anchored at the end of every call so each
    /// tick measures only its own elapsed time.
    /// </summary>
    private void TickArchiveWall(DateTimeOffset now)
    {
        var requests = _viewModel.Cells
            .Where(cell => cell.IsArchiveMode && cell.IsVisibleInWall)
            .Where(cell => !IsKnownWallGap(cell, _archiveCursorUtc) && HasPendingArchiveCalendarRequest(cell))
            .ToArray();
        // Never advance from a wall anchor whose media request is still in flight (ordinary switch
        // seek, rollover, speed or direction change): doing so would skip archive beyond the gap.
        if (requests.Length > 0)
        {
            // Re-anchoring here and publishing with playing false freezes the wall at the cursor
            // until every pending request is answered.
            _archiveClockBaseUtc = _archiveCursorUtc;
            _archiveClockStartedUtc = now;
            _archiveWallClock?.Publish(true, _archiveCursorUtc, false, _archiveSpeed, _archiveDirection);
            return;
        }
        var elapsed = now - _archiveClockStartedUtc;
        // Example: base 10:00:00, 2 s elapsed, speed 4, direction −1 gives 09:59:52.
        var next = _archiveClockBaseUtc.AddTicks((long)(elapsed.Ticks * _archiveSpeed * _archiveDirection));
        var mediaPositions = new List<DateTimeOffset>();
        var advanceLimits = new List<DateTimeOffset>();
        foreach (var cell in _viewModel.Cells.Where(cell =>
            cell.IsArchiveMode && cell.IsVisibleInWall && cell.Camera != null))
        {
            // Cells waiting in a gap do not limit the advance; otherwise a gap would hold the
            // whole wall still.
            if (IsArchiveWallGap(cell, _archiveCursorUtc)) continue;
            _playbackSessions.TryGetValue(cell.Slot, out var slot);
            var decoderSession = slot?.Active;
            var media = decoderSession?.LastPresentedSourceUtc;
            // Without a presented source time, the media position is mapped onto the slot's
            // archive start in the slot's own direction.
            if (media == null &&
                decoderSession?.LastPresentedMediaPosition is { } mediaPosition)
            {
                media = slot!.ArchiveStartUtc
                    .AddTicks(mediaPosition.Ticks * slot.ArchiveDirection);
            }
            // Fallback order: presented picture, derived position, slot start, then the clock
            // base.
            var mediaUtc = media ?? slot?.ArchiveStartUtc ?? _archiveClockBaseUtc;
            mediaPositions.Add(mediaUtc);
            advanceLimits.Add(SelraRo.Client.Services.ArchiveWallClock.RecordingAdvanceLimit(
                mediaUtc,
                decoderSession?.Decoder.BufferedArchiveDiagnostics,
                _archiveDirection));
        }
        // When every member is in a gap, no media bounds the cursor, so it may jump straight to
        // the next reachable recording.
        if (mediaPositions.Count == 0 &&
            NextArchiveWallRecord(_archiveCursorUtc) is { } idleRecord)
        {
            next = idleRecord;
        }
        SetArchiveCalendarCursor(SelraRo.Client.Services.ArchiveWallClock.LimitAdvance(
            _archiveCursorUtc, next, mediaPositions, _archiveDirection, advanceLimits));
        _archiveClockBaseUtc = _archiveCursorUtc;
        _archiveClockStartedUtc = now;
        PublishArchiveWallClock();
    }

    /// <summary>
    /// Returns where the wall should jump when every visible member is in a gap, or null. Each
    /// member adds its next visible segment edge and, for a proven decoder gap, the decoder's next
    /// ready time or recording boundary.
    /// </summary>
    private DateTimeOffset? NextArchiveWallRecord(DateTimeOffset at)
    {
        var members = _viewModel.Cells.Where(cell =>
            cell.IsArchiveMode && cell.IsVisibleInWall && cell.Camera != null).ToArray();
        // A single member that still has footage at `at` keeps the wall playing, so no jump
        // happens.
        if (members.Length == 0 || members.Any(cell => !IsArchiveWallGap(cell, at))) return null;
        var candidates = new List<DateTimeOffset>();
        foreach (var member in members)
        {
            if (NextVisibleArchiveRecord([member], at, _archiveDirection) is { } coveredBoundary)
                candidates.Add(coveredBoundary);
            // A genuine hole in the recording may lie inside this member's segment between consecutive
            // frames: without this, the wall waits forever on a boundary that never moves and nothing
            // ever advances.
            if (!_playbackSessions.TryGetValue(member.Slot, out var memberSlot) ||
                !ReferenceEquals(memberSlot.Cell, member)) continue;
            var diagnostics = memberSlot.Active?.Decoder.BufferedArchiveDiagnostics;
            if (diagnostics != null &&
                SelraRo.Client.Services.ArchiveWallClock.IsProvenGapWait(diagnostics, at) &&
                (diagnostics.NextReadySourceUtc ?? diagnostics.NextRecordingBoundaryUtc) is
                { } holeBoundary)
            {
                candidates.Add(holeBoundary);
            }
        }
        if (candidates.Count == 0) return null;
        // The nearest candidate in the play direction wins: for example, forward from 10:00 with
        // candidates 10:03 and 10:07 gives 10:03.
        var record = _archiveDirection > 0 ? candidates.Min() : candidates.Max();
        var from = at < record ? at : record;
        var to = at < record ? record : at;
        // The jump is allowed only if every member's loaded ranges cover the whole span between
        // `at` and the record. Otherwise null keeps the wall waiting until the ranges are loaded.
        return members.All(cell => cell.LoadedArchiveRanges.Any(range =>
            range.Start <= from && range.End >= to))
            ? record : null;
    }

    /// <summary>
    /// Pins a cell to the wall calendar and updates its waiting flag. It returns true only when it
    /// has issued a new media request by bumping the session version and recording the request.
    /// Hidden or failed cells, and cells whose waiting state is unchanged, get no request.
    /// </summary>
    private bool ReconcileArchiveWallCell(
        SelraRo.Client.Models.CameraCellViewModel cell)
    {
        cell.ArchiveCursorUtc = ArchiveWallCalendar;
        if (!cell.IsVisibleInWall) return false;
        if (cell.ArchivePlaybackFailed) return false;
        var waiting = IsArchiveWallGap(cell, cell.ArchiveCursorUtc);
        if (cell.IsArchiveWaitingForRecord == waiting) return false;
        cell.IsArchiveWaitingForRecord = waiting;
        cell.IsArchivePlaying = _archivePlaying;
        // Leaving a gap marks the cell as loading and hides its stale frame until new media
        // arrives.
        cell.IsArchiveMediaLoading = !waiting;
        if (waiting)
        {
            cell.StatusLabel = "Нет кадров";
        }
        else cell.ArchiveFrameReady = false;
        if (_playbackSessions.TryGetValue(cell.Slot, out var slot) &&
            slot.Active?.Decoder.IsBufferedRecorderArchive == true &&
            slot.Active.Decoder.BufferedArchiveState != "ended")
        {
            // The decoder recovers some recording gaps itself, so upstream EOF is the single safe
            // follow-up trigger for a new request.
            return false;
        }
        cell.ArchiveSessionVersion++;
        RecordArchiveCalendarRequest(cell, cell.ArchiveCursorUtc);
        return true;
    }

    /// <summary>
    /// Applies the restored view selection once the workspace is restored and the saved views have
    /// arrived, and never while a switch or saved view is in progress. The pending selection is
    /// resolved once and then cleared.
    /// </summary>
    private void SynchronizeRestoredViewSelection()
    {
        if (!_workspaceRestored || !_savedViewsReceived || _operatorWorkspaceSwitching || _applyingSavedView)
        {
            return;
        }
        var views = _viewModel.PersonalViews.Concat(_viewModel.SharedViews).ToArray();
        var pendingSelection = _pendingRestoredViewSelection;
        if (pendingSelection != null)
        {
            var resolvedViewId = RestoredViewSelection.Resolve(pendingSelection, views);
            _pendingRestoredViewSelection = null;
            // An open operator workspace keeps its own tab; only the resting state outside it
            // records the resolved view.
            if (_operatorWorkspaces.Active == null) _activeWorkstationViewId = resolvedViewId;
            if (_operatorWorkspaces.Outside is { } outside)
                _operatorWorkspaces.Outside = outside with { ViewId = resolvedViewId };
        }
        if (_operatorWorkspaces.Active != null) return;
        // A remembered view that no longer exists is dropped, so no favourite stays selected.
        if (!views.Any(view => view.Id == _activeWorkstationViewId)) _activeWorkstationViewId = null;
        if (_operatorWorkspaces.Outside is { } state)
            _operatorWorkspaces.Outside = state with { ViewId = _activeWorkstationViewId };
        _viewModel.SelectedFavoriteView = _viewModel.FavoriteViews.FirstOrDefault(view => view.Id == _activeWorkstationViewId);
        SelectOperatorWorkspaceTab(_viewModel.SelectedFavoriteView);
    }

    /// <summary>
    /// The tab bar lists the favourite views followed by the operator workspaces.
    /// </summary>
    private void InitializeOperatorWorkspaces()
    {
        FavoriteViewsBar.ItemsSource = new CompositeCollection
        {
            new CollectionContainer { Collection = _viewModel.FavoriteViews },
            new CollectionContainer { Collection = _operatorWorkspaces.Items }
        };
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedFavoriteView) && _operatorWorkspaces.Active == null)
            {
                SelectOperatorWorkspaceTab(_viewModel.SelectedFavoriteView);
            }
        };
        // While a switch or a saved view is being applied, mouse presses are swallowed, except
        // those on a button named `CloseButton`.
        PreviewMouseDown += (_, e) =>
        {
            if (_operatorWorkspaceSwitching || _applyingSavedView)
            {
                if (e.OriginalSource is DependencyObject source &&
                    FindAncestor<WpfButton>(source)?.Name != "CloseButton")
                    e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Selects a tab programmatically with the suppression flag raised. The earlier flag value is
    /// restored afterwards, not reset to false, so nested calls keep an outer suppression.
    /// </summary>
    private void SelectOperatorWorkspaceTab(object? tab)
    {
        var old = _suppressFavoriteViewSelection;
        _suppressFavoriteViewSelection = true;
        try
        {
            FavoriteViewsBar.SelectedItem = tab;
            if (tab != null) FavoriteViewsBar.ScrollIntoView(tab);
        }
        finally
        {
            _suppressFavoriteViewSelection = old;
        }
    }

    /// <summary>
    /// Snapshots the grid, cells, selected slot, archive clock and active view. Layout fields from
    /// before fullscreen take precedence over the current grid when they exist.
    /// </summary>
    private OperatorWorkspaceState CaptureOperatorWorkspace()
    {
        // Fullscreen is only a presentation layer: capture the workstation grid from before it.
        var layout = _layoutBeforeFullscreen;
        var cells = _viewModel.Cells
            .Select(cell => new OperatorCellState(cell.Camera?.Id, cell.Quality, cell.IsArchiveMode, cell.ArchiveSourceKey, cell.ShowArchiveEvents))
            .ToArray();
        if (layout is { KeepConnectionsOpen: false })
        {
            // Presentation may detach the physical grid while preserving video-controller sessions.
            // A new workstation/window must not resurrect those hidden sessions.
            cells = layout.CameraIds
                .Select(id => new OperatorCellState(id, StreamQuality.Sub, false, "server_archive", true))
                .ToArray();
        }
        return new OperatorWorkspaceState(
            layout?.LayoutMode ?? _viewModel.LayoutMode,
            layout?.Rows ?? _viewModel.Rows,
            layout?.Columns ?? _viewModel.Columns,
            cells,
            layout?.SelectedSlot ?? Math.Max(0, _viewModel.Cells.IndexOf(_viewModel.SelectedCell)),
            new OperatorArchiveState(ArchiveWallCalendar, _archiveViewStartUtc, _archiveViewDuration, _archiveSpeed, _archiveSpeedIndex, _archiveDirection, _archivePlaying),
            _activeWorkstationViewId);
    }

    /// <summary>
    /// Saves the current grid into the open workspace, or into the resting `Outside` state when no
    /// workspace is open.
    /// </summary>
    private void RememberOperatorWorkspace()
    {
        var state = CaptureOperatorWorkspace();
        if (_operatorWorkspaces.Active is { } zone) zone.State = state;
        else _operatorWorkspaces.Outside = state;
    }

    /// <summary>
    /// Turns an operator edit into a workspace of its own. When none is open, a new one is created
    /// from the current grid, and the view selection is then cleared. It is skipped during startup,
    /// closing, configuration, saved-view application, switching, fullscreen transitions or an
    /// active hardware wall.
    /// </summary>
    private void ForkOperatorWorkspaceForEdit()
    {
        if (!_workspaceRestored || _closing || _isApplyingConfiguration ||
            _applyingSavedView || _operatorWorkspaceSwitching || _suppressOperatorWorkspaceFork ||
            _fullscreenPresentationTransition || _hardwareWallActive) return;
        if (_operatorWorkspaces.Active == null)
        {
            var state = CaptureOperatorWorkspace();
            // `Outside` keeps its resting state and server view; only the archive calendar follows
            // the workspace being edited.
            _operatorWorkspaces.Outside = (_operatorWorkspaces.Outside ?? state) with { Archive = state.Archive };
            _operatorWorkspaces.Create(state);
        }
        _activeWorkstationViewId = null;
        _viewModel.SelectedFavoriteView = null;
        SelectOperatorWorkspaceTab(_operatorWorkspaces.Active);
    }

    /// <summary>
    /// Saves the current workspace first, then creates and opens an empty one that starts from the
    /// resting archive position.
    /// </summary>
    private async void NewOperatorWorkspace_Click(object sender, RoutedEventArgs e)
    {
        if (_operatorWorkspaceSwitching || _applyingSavedView || _hardwareWallActive) return;
        LayoutMenuButton.IsChecked = false;
        RememberOperatorWorkspace();
        var state = OperatorWorkspaceSession.Empty(CaptureOperatorWorkspace(), _operatorWorkspaces.Outside.Archive);
        var zone = _operatorWorkspaces.Create(state);
        await RestoreOperatorWorkspaceAsync(zone.State, zone);
    }

    /// <summary>
    /// Reopening the active workspace is skipped unless its last restore failed, which allows a
    /// retry.
    /// </summary>
    private async Task OpenOperatorWorkspaceAsync(OperatorWorkspace zone)
    {
        if (_operatorWorkspaceSwitching || _applyingSavedView ||
            (ReferenceEquals(zone, _operatorWorkspaces.Active) && !_operatorWorkspaceRestoreFailed)) return;
        // A failed return already has its previous resting grid in this zone; saving the empty grid
        // shown after the failure would destroy the very cameras the operator is trying to inspect.
        if (!_operatorWorkspaceRestoreFailed) RememberOperatorWorkspace();
        await RestoreOperatorWorkspaceAsync(zone.State, zone);
    }

    /// <summary>
    /// Stops all archive work before the grid changes. The version bumps mark requests and sessions
    /// issued so far as belonging to the old workspace. Cells are cleared only after playback has
    /// stopped and every retirement has finished.
    /// </summary>
    private async Task RetireOperatorWorkspacePlaybackAsync()
    {
        _operatorWorkspaceVersion++;
        _archiveCalendarRequestVersion++;
        _archivePlaying = false;
        _archiveClockPrimed = false;
        CancelArchiveBackgroundLoadsV2();
        _archiveViewLoadLifetime?.Cancel();
        // Playback slots keep their own references. Detach UI first so a late frame cannot address a
        // view which is no longer in the visible grid and cannot block the tab switch.
        foreach (var cell in _viewModel.Cells)
        {
            cell.IsArchivePlaying = false;
            ClearArchiveModeV2(cell);
            cell.ArchiveSessionVersion++;
        }
        _archiveCursorRequests.Clear();
        _steppedArchiveFrames.Clear();
        _archiveWallClock?.Publish(false, ArchiveWallCalendar, false, _archiveSpeed, _archiveDirection);
        // Wait for the actual archive retirement tasks after stopping playback.
        var retirements = _playbackSessions.Values.Select(slot => slot.ArchiveRetirement).OfType<Task>().ToArray();
        await StopPlaybackAsync(true);
        await Task.WhenAll(retirements);
        _viewModel.Cells.Clear();
    }

    /// <summary>
    /// Loads a saved archive clock. RestartArchiveClock runs last, after speed, direction and
    /// playing have been assigned, and any pending calendar continuation from the previous
    /// workspace is dropped.
    /// </summary>
    private void RestoreOperatorArchiveState(OperatorArchiveState archive)
    {
        SetArchiveCalendarCursor(archive.CursorUtc);
        _archiveCalendarContinuationUtc = null;
        _archiveViewStartUtc = archive.ViewStartUtc;
        _archiveViewDuration = archive.ViewDuration;
        _archiveSpeed = archive.Speed;
        _archiveSpeedIndex = archive.SpeedIndex;
        _archiveDirection = archive.Direction;
        _archivePlaying = archive.Playing;
        _archiveClockPrimed = false;
        RestartArchiveClock();
    }
}
