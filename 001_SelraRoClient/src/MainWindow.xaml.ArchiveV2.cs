/*
 * Drives shared recorded playback across all tiles in archive mode: view window, direction, speed
 * and play state live in window fields and are copied onto each cell and its playback slot.
 * Changes the active decoder can absorb are applied in place; otherwise the cell's
 * ArchiveSessionVersion is bumped, a continuation request is recorded at _archiveCursorUtc, and
 * RebuildSubscriptionsAsync recreates sessions. The same class also toggles the side panel,
 * minimises, switches user, and routes closing through the monitor coordinator before releasing
 * timers, tokens and playback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;

namespace SelraRo.Client;

public partial class MainWindow
{
    private async void ArchiveTimelineV2_ViewChanged(
        object? sender,
        ArchiveViewChangedEventArgs e)
    {
        // The shared view is applied to every archive cell at once; only the data load below is
        // delayed and replaceable.
        _archiveViewStartUtc = e.StartUtc;
        _archiveViewDuration = e.Duration;
        foreach (var cell in _viewModel.Cells.Where(static x => x.IsArchiveMode))
        {
            ApplySharedArchiveViewV2(cell);
        }

        // Each change cancels the previous pending load; while IsFinal is false the load waits 180
        // ms, so a stream of changes ends in one range load for the last view.
        _archiveViewLoadLifetime?.Cancel();
        var viewLoadLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _archiveViewLoadLifetime = viewLoadLifetime;
        try
        {
            if (!e.IsFinal)
            {
                await Task.Delay(180, viewLoadLifetime.Token);
            }
            // Only the most recent view change may load; an older one that got this far
            // uncancelled stops here.
            if (!ReferenceEquals(_archiveViewLoadLifetime, viewLoadLifetime))
            {
                return;
            }
            var (start, end) = GetArchiveNeighborRangeV2(e.StartUtc, e.StartUtc + e.Duration);
            await EnsureArchiveRangeForAllAsync(start, end);
        }
        catch (OperationCanceledException) when (viewLoadLifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // Clears the field only if it still holds this source, so a newer load's source is
            // never dropped.
            if (ReferenceEquals(_archiveViewLoadLifetime, viewLoadLifetime))
            {
                _archiveViewLoadLifetime = null;
            }
            viewLoadLifetime.Dispose();
        }
    }

    private async void ArchivePlayPauseV2_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await ToggleArchivePlaybackV2Async();
    }

    /// <summary>
    /// Toggles between pause and forward play for all archive-mode cells; with none it does
    /// nothing.
    /// </summary>
    private async Task ToggleArchivePlaybackV2Async()
    {
        var cells = _viewModel.Cells.Where(static x => x.IsArchiveMode).ToArray();
        if (cells.Length == 0)
        {
            return;
        }
        if (_archivePlaying)
        {
            _archivePlaying = false;
            _archiveClockPrimed = false;
            PublishArchiveWallClock();
            foreach (var cell in cells)
            {
                // Each paused cell keeps a frozen copy of its current frame when one is ready.
                var frozenFrame = cell.ArchiveFrameReady;
                if (frozenFrame && cell.Frame != null)
                {
                    cell.Frame = SnapshotArchiveFrame(cell.Frame!);
                }
                // A pending calendar request keeps its own cursor; otherwise the cursor comes from
                // a continuation request built at the shared _archiveCursorUtc.
                if (!HasPendingArchiveCalendarRequest(cell))
                {
                    cell.ArchiveCursorUtc = CreateArchiveContinuationRequest(
                        cell, _archiveCursorUtc).CursorUtc;
                }
                cell.IsArchivePlaying = false;
                // Restores the frame-ready value read before the cell was updated, so the paused
                // tile keeps its snapshot.
                cell.ArchiveFrameReady = frozenFrame;

                if (_playbackSessions.TryGetValue(cell.Slot, out var slot) &&
                    slot.IsArchive)
                {
                    // The active decoder is only paused; a session still preparing is detached and
                    // disposed in the background.
                    slot.Active?.Decoder.PausePlayback();
                    var pending = slot.Pending;
                    if (pending != null)
                    {
                        // Invalidate late prepare/seek callbacks before clearing
                        // the generation guard. Do not dispose synchronously here:
                        // Pause must remain responsive while native close completes.
                        slot.Pending = null;
                        slot.ArchiveHandover = null;
                        cell.IsQualityTransitioning = false;
                        _ = DisposeDecoderSessionAsync(pending);
                    }
                }
            }
            UpdateAudioRouting();
            return;
        }

        // Resuming after reverse play counts as a restart and forces a rebuild for every cell.
        var wasRestart = _archiveDirection != 1;
        _archiveDirection = 1;
        _archivePlaying = true;
        _archiveClockPrimed = false;
        RestartArchiveClock();
        var restartRequired = wasRestart;
        foreach (var cell in cells)
        {
            // A frame-stepped cell gets a new session version, which fails the version match below
            // and sends it through a rebuild.
            if (_steppedArchiveFrames.Remove(cell))
            {
                cell.ArchiveSessionVersion++;
            }
            cell.ArchiveDirection = 1;
            cell.ArchiveCursorUtc = _archiveCursorUtc;
            cell.IsArchivePlaying = true;
            // Fast resume needs an active archive session whose version matches the cell and a
            // frame already shown; the decoder is then re-seeked forward from its last presented
            // time, or rebased and resumed, depending on its archive clock type.
            if (!wasRestart &&
                _playbackSessions.TryGetValue(cell.Slot, out var slot) &&
                slot.IsArchive &&
                slot.Active != null &&
                slot.ArchiveSessionVersion == cell.ArchiveSessionVersion &&
                cell.ArchiveFrameReady)
            {
                slot.ArchiveDirection = 1;
                slot.Active.Decoder.MediaPlaybackRate = cell.ArchiveSpeed;
                if (slot.Active.Decoder.UsesRelativeRecorderArchiveClock)
                {
                    slot.Active.Decoder.SeekArchiveNavigation(
                        slot.Active.LastPresentedNavigationUtc ?? cell.ArchiveCursorUtc,
                        direction: 1,
                        flushExistingBackward: true);
                }
                else if (slot.Active.Decoder.IsBufferedRecorderArchive)
                {
                    slot.Active.Decoder.SeekArchive(
                        slot.Active.LastPresentedNavigationUtc ?? cell.ArchiveCursorUtc,
                        direction: 1,
                        flushExistingBackward: true);
                }
                else
                {
                    slot.Active.Decoder.RebasePlaybackClock();
                    slot.Active.Decoder.ResumePlayback();
                }
                cell.IsArchiveMediaLoading = false;
            }
            else
            {
                // Otherwise the cell is invalidated and resumes from the shared cursor through a
                // fresh subscription.
                cell.ArchiveFrameReady = false;
                cell.ArchiveSessionVersion++;
                RecordArchiveContinuationRequest(cell, _archiveCursorUtc);
                restartRequired = true;
            }
        }

        // One rebuild covers all invalidated cells; when every cell resumed in place, only audio
        // routing is updated.
        if (restartRequired)
        {
            await RebuildSubscriptionsAsync(false);
        }
        else
        {
            UpdateAudioRouting();
        }
    }

    private static BitmapSource SnapshotArchiveFrame(BitmapSource source)
    {
        // Copies the pixels into a new frozen bitmap, so the paused tile no longer depends on the
        // source bitmap.
        var snapshot = new WriteableBitmap(source);
        snapshot.Freeze();
        return snapshot;
    }

    private async void ArchiveDirectionV2_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }
        // The cursor is taken from the running clock before the direction changes, so play
        // continues from the current position; any tag other than "reverse" means forward, and
        // every archive cell is rebuilt.
        UpdateArchiveCursorFromClockV2();
        _archiveDirection = tag == "reverse" ? -1 : 1;
        _archivePlaying = true;
        _archiveClockPrimed = false;
        RestartArchiveClock();
        foreach (var cell in _viewModel.Cells.Where(static x => x.IsArchiveMode))
        {
            cell.ArchiveDirection = _archiveDirection;
            cell.IsArchivePlaying = true;
            cell.ArchiveFrameReady = false;
            cell.ArchiveSessionVersion++;
            RecordArchiveContinuationRequest(cell, _archiveCursorUtc);
        }
        await RebuildSubscriptionsAsync(false);
    }

    private async void ArchiveSpeedV2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider value rounds and clamps to an index into the table, e.g. 2.6 gives index 3
        // and 4x, 0 gives 0.5x.
        var newIndex = Math.Clamp((int)Math.Round(e.NewValue), 0, 6);
        double[] speeds = [0.5, 1, 2, 4, 8, 16, 32];
        // Returns early only when both index and speed already match, so repeated notifications of
        // the same value do nothing.
        if (newIndex == _archiveSpeedIndex &&
            Math.Abs(_archiveSpeed - speeds[newIndex]) < 0.01)
        {
            return;
        }
        // The primed flag survives a speed change, unlike play and direction changes, which clear
        // it.
        var wasPrimed = _archiveClockPrimed;
        UpdateArchiveCursorFromClockV2();
        _archiveSpeedIndex = newIndex;
        _archiveSpeed = speeds[newIndex];
        RestartArchiveClock();
        _archiveClockPrimed = wasPrimed;

        var recreationNeeded = false;
        foreach (var cell in _viewModel.Cells.Where(static x => x.IsArchiveMode))
        {
            cell.ArchiveSpeedIndex = newIndex;
            cell.ArchiveSpeed = _archiveSpeed;
            // Buffered recorder archives change rate in place and rebind the cursor request to the
            // active session, with no rebuild.
            if (_playbackSessions.TryGetValue(cell.Slot, out var speedSlot) &&
                speedSlot.Active?.Decoder.IsBufferedRecorderArchive == true)
            {
                ApplyBufferedArchiveSpeed(speedSlot, _archiveSpeed);
                speedSlot.Active.Decoder.PresentationFramesPerSecond =
                    ResolvePresentationFramesPerSecond(cell);
                continue;
            }
            // Server archive cells never request recreation; without an archive slot only the
            // cell's values change.
            if (cell.IsServerArchiveMode)
            {
                // All media revisions retain the same native render clock.
                // Update every revision, including one still in Open/buffering.
                if (_playbackSessions.TryGetValue(cell.Slot, out var serverSlot) &&
                    serverSlot.IsArchive)
                {
                    serverSlot.ArchiveSpeed = _archiveSpeed;
                    foreach (var session in serverSlot.AllSessions())
                    {
                        session.Decoder.MediaPlaybackRate = _archiveSpeed;
                        session.Decoder.PresentationFramesPerSecond =
                            ResolvePresentationFramesPerSecond(cell);
                    }
                }
            }
            else if (!_playbackSessions.TryGetValue(cell.Slot, out var slot) ||
                     !TryBeginArchiveSpeedHandover(slot, _archiveSpeed))
            {
                cell.ArchiveSessionVersion++;
                recreationNeeded = true;
            }
        }
        if (recreationNeeded)
        {
            await RebuildSubscriptionsAsync(false);
        }
        else
        {
            UpdateAudioRouting();
        }
    }

    /// <summary>
    /// Re-checks that the active session is still a buffered recorder archive; otherwise the slot
    /// is left unchanged.
    /// </summary>
    private void ApplyBufferedArchiveSpeed(PlaybackSlot slot, double speed)
    {
        var session = slot.Active;
        if (session == null || !session.Decoder.IsBufferedRecorderArchive)
        {
            return;
        }
        slot.ArchiveSpeed = speed;
        session.Decoder.MediaPlaybackRate = speed;
        BindArchiveCursorRequestToSession(slot, session);
    }

    private async void ArchiveCloseV2_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is FrameworkElement { DataContext: CameraCellViewModel cell })
        {
            await ExitArchiveV2Async(cell);
        }
    }

    /// <summary>
    /// The cell leaves archive mode, and 3D PTZ mode if it owns it, before the archive runtime is
    /// stopped when idle and subscriptions are rebuilt; the global toggle is updated after the
    /// rebuild.
    /// </summary>
    private async Task ExitArchiveV2Async(CameraCellViewModel cell)
    {
        ClearArchiveModeV2(cell);
        if (ReferenceEquals(cell, _ptz3dModeCell))
        {
            DeactivatePtz3dMode();
        }
        StopArchiveRuntimeWhenIdleV2();
        await RebuildSubscriptionsAsync(false);
        UpdateGlobalArchiveToggleStateV2();
    }

    private void ToggleSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        _sidebarVisible = !_sidebarVisible;
        // MinWidth must also drop to 0 when hidden, because in WPF MinWidth wins over a smaller
        // Width and would keep a 280-pixel column.
        SidebarColumn.Width = _sidebarVisible
            ? new GridLength(350)
            : new GridLength(0);
        SidebarColumn.MinWidth = _sidebarVisible ? 280 : 0;
        if (_sidebarVisible)
        {
            SelectTreeCamera(_viewModel.SelectedCell?.Camera, expandTree: true);
        }
        ScheduleQualityEvaluation();
        ScheduleWorkspaceSave();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _monitorCoordinator.RequestApplicationClose();
    }

    private void SwitchUserButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsPopup.IsOpen = false;
        ReturnToLogin();
    }

    private void ReturnToLogin()
    {
        _monitorCoordinator.ReturnToLogin();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Any close not started by the coordinator is cancelled and turned into a coordinator
        // close request; _closeRequestScheduled keeps repeated attempts from queueing more than
        // one.
        if (!_closingFromCoordinator)
        {
            // The title bar's close command and the OS close request
            // use the same application-wide transition path.
            e.Cancel = true;
            if (!_closeRequestScheduled)
            {
                _closeRequestScheduled = true;
                // BeginInvoke runs the request after OnClosing returns, not from inside the
                // cancelled close.
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    new Action(() => _monitorCoordinator.RequestApplicationClose()));
            }
            return;
        }
        base.OnClosing(e);
    }

    private void SystemMetrics_Updated(SystemMetricsSnapshot snapshot)
    {
        _viewModel.SetSystemMetrics(snapshot);
    }

    protected override async void OnClosed(EventArgs e)
    {
        _closing = true;
        // The workspace is written directly before its save timer is stopped, so the last layout
        // is kept.
        PersistWorkspaceNow();
        _workspaceSaveTimer.Stop();
        _connection.SavedViewsReceived -= Connection_SavedViewsReceived;
        _connection.AccessControlStateReceived -= Connection_AccessControlStateReceived;
        _monitorCoordinator.MonitorsChanged -= RefreshMonitorMenu;
        _monitorCoordinator.SystemMetrics.Updated -= SystemMetrics_Updated;
        if (_windowSource != null)
        {
            _windowSource.RemoveHook(WindowMessageHook);
            _windowSource = null;
        }
        _qualityEvaluationTimer.Stop();
        _decoderRenderTimer.Stop();
        _archiveClockTimer.Stop();
        // Tokens are cancelled before awaiting StopPlaybackAsync so work linked to _lifetime, such
        // as preview requests and view loads, stops; disposal waits until playback has stopped.
        _mapCameraPreviewLifetime?.Cancel();
        _reconnectLifetime?.Cancel();
        _lifetime.Cancel();
        await StopPlaybackAsync(closingWindow: true);
        _audioOutput.Dispose();
        _mapCameraPreviewLifetime?.Dispose();
        _reconnectLifetime?.Dispose();
        _lifetime.Dispose();
        _playbackGate.Dispose();
        // Because OnClosed is async void, this base call runs only after StopPlaybackAsync
        // completes.
        base.OnClosed(e);
    }

    /// <summary>
    /// Normalises direction to -1 or 1; zero counts as forward.
    /// </summary>
    private Task StepArchiveFrameV2Async(int direction)
    {
        return StepArchiveFramePreciseAsync(direction < 0 ? -1 : 1);
    }

}
