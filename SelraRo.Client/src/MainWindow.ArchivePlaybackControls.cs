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
                        playing: true);
                }
                else if (slot.Active.Decoder.IsBufferedRecorderArchive)
                {
                    slot.Active.Decoder.SeekArchive(
                        slot.Active.LastPresentedNavigationUtc ?? cell.ArchiveCursorUtc,
                        direction: 1,
                        playing: true);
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

    /// <summary>
    /// Normalises direction to -1 or 1; zero counts as forward.
    /// </summary>
    private Task StepArchiveFrameV2Async(int direction)
    {
        return SyncArchiveFrameAsync(direction < 0 ? -1 : 1);
    }

}
