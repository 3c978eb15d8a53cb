/*
 * Handles timeline seeks, view changes and hover previews for archive cells, closing archive mode,
 * the side panel, the window buttons, and shutdown. A seek clamps the cursor to the current time,
 * invalidates every archive cell and rebuilds subscriptions; when the cursor is in a gap it first
 * loads the day's index and falls back to the nearest record. Previews are cached per camera in
 * ten-minute buckets, each timeline has at most one request in flight, and a gate serialises the
 * decodes. Closes not started by the coordinator are cancelled and routed to it, and OnClosed
 * detaches handlers, stops timers, cancels lifetimes and stops playback before disposing shared
 * resources.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;
using Size = System.Windows.Size;
using Media = System.Windows.Media;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// A seek from any cell's timeline moves the shared cursor for every archive cell, and a time
    /// in the future is clamped to the current time.
    /// </summary>
    private async void ArchiveTimelineV2_SeekRequested(object sender, ArchiveSeekEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel }) return;
        _archiveCursorUtc = e.CursorUtc > DateTimeOffset.UtcNow ? DateTimeOffset.UtcNow : e.CursorUtc;
        _archiveClockPrimed = false;
        var cells = _viewModel.Cells.Where(x => x.IsArchiveMode).ToArray();
        foreach (var cell in cells)
        {
            cell.ArchiveCursorUtc = _archiveCursorUtc;
        }

        // When some cell already has a record at the target, the seek applies at once. A cell
        // shows loading only if it has a record there and waits otherwise.
        if (cells.Any(x => x.HasRecordAt(_archiveCursorUtc)))
        {
            RestartArchiveClock();
            foreach (var cell in cells)
            {
                cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                cell.ArchiveFrameReady = false;
                cell.IsArchiveMediaLoading = !cell.IsArchiveWaitingForRecord;
                cell.ArchiveSessionVersion++;
            }
            await RebuildSubscriptionsAsync();
            // After the rebuild, the index around the view window loads in the background.
            var neighborRange = GetArchiveNeighborRangeV2(_archiveViewStartUtc, _archiveViewStartUtc + _archiveViewDuration);
            _ = EnsureArchiveRangeForAllAsync(neighborRange.Start, neighborRange.End);
        }
        else
        {
            // Otherwise pending background loads are cancelled and the day index is loaded before
            // checking again; if there is still no record, the nearest-record seek handles play
            // state and rebuilding itself.
            CancelArchiveBackgroundLoadsV2();
            var dayBounds = GetArchiveDayBoundsV2(_archiveCursorUtc);
            await EnsureArchiveRangeForCellsV2Async(cells, dayBounds.Start, dayBounds.End);
            if (!_viewModel.Cells.Where(x => x.IsArchiveMode).Any(x => x.HasRecordAt(_archiveCursorUtc)))
            {
                await MoveArchiveCursorToNearestRecordV2Async(false);
                return;
            }
            _archiveClockPrimed = false;
            RestartArchiveClock();
            // This queries the cells again instead of reusing the array, so it includes cells that
            // entered archive mode during the await.
            foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
            {
                cell.ArchiveCursorUtc = _archiveCursorUtc;
                cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                cell.ArchiveFrameReady = false;
                cell.IsArchiveMediaLoading = !cell.IsArchiveWaitingForRecord;
                cell.ArchiveSessionVersion++;
            }
            await RebuildSubscriptionsAsync();
            var neighborRange = GetArchiveNeighborRangeV2(_archiveViewStartUtc, _archiveViewStartUtc + _archiveViewDuration);
            _ = EnsureArchiveRangeForAllAsync(neighborRange.Start, neighborRange.End);
        }
    }

    private async void ArchiveTimeline_PreviewRequested(object? sender, ArchivePreviewRequestedEventArgs e)
    {
        // Only server archive cells with a camera get previews.
        if (sender is not ArchiveTimelineControl timeline ||
            timeline.DataContext is not CameraCellViewModel cell ||
            !cell.IsServerArchiveMode ||
            cell.Camera is null)
        {
            return;
        }
        // A new hover cancels this timeline's previous request before the new one is registered.
        CancelArchivePreviewRequest(timeline);
        // The request is linked to the window lifetime, so closing the window cancels it.
        var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _archivePreviewRequests[timeline] = requestLifetime;
        const long previewIntervalTicks = TimeSpan.TicksPerMinute * 10;
        // Rounds down to a ten-minute bucket; 10:27:45 becomes 10:20:00, so hovers in the same ten
        // minutes share one cache entry.
        var previewBucketUtc = e.AtUtc.UtcTicks - e.AtUtc.UtcTicks % previewIntervalTicks;
        var cacheKey = (cell.Camera.Id, BucketUtc: previewBucketUtc);
        try
        {
            if (_archivePreviewCache.TryGetValue(cacheKey, out var cachedPreview))
            {
                timeline.ShowPreview(cachedPreview.Image, cachedPreview.TimestampUtc, e.AnchorX);
                return;
            }
            // The 20 ms wait lets a newer hover cancel this request. The cache is checked again
            // after the wait and again after the gate is acquired, because another request may
            // have filled it meanwhile.
            await Task.Delay(20, requestLifetime.Token);
            if (_archivePreviewCache.TryGetValue(cacheKey, out cachedPreview))
            {
                timeline.ShowPreview(cachedPreview.Image, cachedPreview.TimestampUtc, e.AnchorX);
                return;
            }
            // The gate allows one decode at a time. If the wait is cancelled it throws before the
            // inner try, so Release runs only after a successful acquire.
            await _archivePreviewDecodeGate.WaitAsync(requestLifetime.Token);
            try
            {
                if (_archivePreviewCache.TryGetValue(cacheKey, out cachedPreview))
                {
                    timeline.ShowPreview(cachedPreview.Image, cachedPreview.TimestampUtc, e.AnchorX);
                    return;
                }
                var preview = await DecodeArchivePreviewAsync(cell.Camera.Id, e.AtUtc, requestLifetime.Token);
                // A request cancelled during the decode neither caches its image nor shows it.
                requestLifetime.Token.ThrowIfCancellationRequested();
                AddArchivePreviewToCache(cacheKey, preview);
                timeline.ShowPreview(preview.Image, preview.TimestampUtc, e.AnchorX);
            }
            finally
            {
                _archivePreviewDecodeGate.Release();
            }
        }
        catch (OperationCanceledException) when (requestLifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // Any other failure hides the preview, unless the request was cancelled.
            if (!requestLifetime.IsCancellationRequested)
            {
                timeline.HidePreview();
            }
        }
        finally
        {
            // The entry is removed only if it still holds this request, so a newer request stays
            // registered; the token source is disposed every time.
            if (_archivePreviewRequests.TryGetValue(timeline, out var currentLifetime) &&
                ReferenceEquals(currentLifetime, requestLifetime))
            {
                _archivePreviewRequests.Remove(timeline);
            }
            requestLifetime.Dispose();
        }
    }

    private void ArchiveTimeline_PreviewDismissed(object? sender, EventArgs e)
    {
        if (sender is ArchiveTimelineControl timeline)
        {
            CancelArchivePreviewRequest(timeline);
        }
    }

    /// <summary>
    /// Removing the entry before cancelling means the cancelled request's finally block no longer
    /// finds itself in the map.
    /// </summary>
    private void CancelArchivePreviewRequest(ArchiveTimelineControl timeline)
    {
        if (!_archivePreviewRequests.Remove(timeline, out var requestLifetime))
        {
            return;
        }
        requestLifetime.Cancel();
    }

    /// <summary>
    /// A missing preview throws, which the caller turns into a hidden preview. The image is decoded
    /// 100 px high, read fully on load so the stream can be disposed, and frozen so it can be
    /// cached.
    /// </summary>
    private async Task<ArchivePreviewCacheItem> DecodeArchivePreviewAsync(int cameraId, DateTimeOffset atUtc, CancellationToken cancellationToken)
    {
        var preview = await _connection.GetArchivePreviewAsync(cameraId, atUtc, cancellationToken)
            ?? throw new InvalidDataException("Archive preview is unavailable.");
        using var stream = new MemoryStream(preview.Bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelHeight = 100;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return new ArchivePreviewCacheItem(image, preview.TimestampUtc);
    }

    /// <summary>
    /// Existing keys are left alone. The cache holds at most 256 entries and evicts in insertion
    /// order, so the 257th add removes the first key added.
    /// </summary>
    private void AddArchivePreviewToCache((int CameraId, long BucketUtc) key, ArchivePreviewCacheItem preview)
    {
        if (_archivePreviewCache.ContainsKey(key))
        {
            return;
        }
        _archivePreviewCache[key] = preview;
        _archivePreviewCacheOrder.Enqueue(key);
        while (_archivePreviewCache.Count > 256 && _archivePreviewCacheOrder.TryDequeue(out var oldestKey))
        {
            _archivePreviewCache.Remove(oldestKey);
        }
    }

    /// <summary>
    /// Each view change cancels the previous view load. Non-final changes wait 180 ms so that a
    /// drag causes one load, and after the wait the load runs only if no newer change has replaced
    /// this lifetime.
    /// </summary>
    private async void ArchiveTimelineV2_ViewChanged(object sender, ArchiveViewChangedEventArgs e)
    {
        _archiveViewStartUtc = e.StartUtc;
        _archiveViewDuration = e.Duration;
        foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
        {
            ApplySharedArchiveViewV2(cell);
        }
        _archiveViewLoadLifetime?.Cancel();
        var viewLoadLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _archiveViewLoadLifetime = viewLoadLifetime;
        try
        {
            if (!e.IsFinal)
            {
                await Task.Delay(180, viewLoadLifetime.Token);
            }
            if (!ReferenceEquals(_archiveViewLoadLifetime, viewLoadLifetime))
            {
                return;
            }
            var neighborRange = GetArchiveNeighborRangeV2(e.StartUtc, e.StartUtc + e.Duration);
            await EnsureArchiveRangeForAllAsync(neighborRange.Start, neighborRange.End);
        }
        catch (OperationCanceledException) when (viewLoadLifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // The field is cleared only if it still holds this lifetime, so a newer load stays
            // cancellable.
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
    /// Copies the frame into a new frozen bitmap, so the paused tile holds its own image apart from
    /// the source.
    /// </summary>
    private static BitmapSource SnapshotArchiveFrame(BitmapSource source)
    {
        var snapshot = new WriteableBitmap(source);
        snapshot.Freeze();
        return snapshot;
    }

    private async void ArchiveCloseV2_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell }) return;
        await ExitArchiveV2Async(cell);
    }

    /// <summary>
    /// PTZ 3D mode is dropped if this cell owned it, and the shared runtime stops only when no
    /// archive cell remains.
    /// </summary>
    private async Task ExitArchiveV2Async(CameraCellViewModel cell)
    {
        ClearArchiveModeV2(cell);
        if (ReferenceEquals(cell, _ptz3dModeCell))
        {
            DeactivatePtz3dMode();
        }
        StopArchiveRuntimeWhenIdleV2();
        await RebuildSubscriptionsAsync();
        UpdateGlobalArchiveToggleStateV2();
    }

    private void ToggleSidebarButton_Click(object sender, RoutedEventArgs e)
    {
        _sidebarVisible = !_sidebarVisible;
        // Opening gives the panel 350 px with a 280 px minimum and reveals the selected camera in
        // the tree; closing collapses it to zero. Both schedule a quality evaluation and a
        // workspace save.
        SidebarColumn.Width = _sidebarVisible ? new GridLength(350) : new GridLength(0);
        SidebarColumn.MinWidth = _sidebarVisible ? 280 : 0;
        if (_sidebarVisible)
        {
            SelectTreeCamera(_viewModel.SelectedCell?.Camera, reveal: true);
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
        _monitorCoordinator.ReturnToLogin(_viewModel.LoginError);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Any close not started by the coordinator is cancelled and becomes a single coordinator
        // request; _closeRequestScheduled stops repeated attempts from queuing more.
        if (!_closingFromCoordinator)
        {
            e.Cancel = true;
            if (!_closeRequestScheduled)
            {
                _closeRequestScheduled = true;
                // Closing a Window from within Closing/KeyDown can deadlock on some Windows
                // presentation/input stacks. Defer the coordinator request to the next dispatcher
                // turn; Alt+F4 and taskbar/system close still request the same coordinator path.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
                    _monitorCoordinator.RequestApplicationClose()));
            }
            return;
        }
        base.OnClosing(e);
    }

    private void SystemMetrics_Updated(SystemMetricsSnapshot snapshot)
    {
        _viewModel.SetSystemMetrics(snapshot);
    }

    /// <summary>
    /// The workspace is saved and handlers are detached before the lifetimes are cancelled.
    /// Playback stops before audio, token sources and the playback gate are disposed.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        _closing = true;
        PersistWorkspaceNow();
        _workspaceSaveTimer.Stop();
        _connection.SavedViewsReceived -= Connection_SavedViewsReceived;
        _connection.AccessControlStateReceived -= Connection_AccessControlStateReceived;
        _monitorCoordinator.MonitorsChanged -= RefreshMonitorMenu;
        _monitorCoordinator.SystemMetrics.Updated -= SystemMetrics_Updated;
        if (_windowSource is not null)
        {
            _windowSource.RemoveHook(WindowMessageHook);
            _windowSource = null;
        }
        _qualityEvaluationTimer.Stop();
        _decoderRenderTimer.Stop();
        _archiveClockTimer.Stop();
        _mapCameraPreviewLifetime?.Cancel();
        _reconnectLifetime?.Cancel();
        _lifetime.Cancel();
        await StopPlaybackAsync(true);
        _audioOutput.Dispose();
        _mapCameraPreviewLifetime?.Dispose();
        _reconnectLifetime?.Dispose();
        _lifetime.Dispose();
        _playbackGate.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Steps one frame from the cursor and keeps the candidate if there are no segments or it falls
    /// inside one (start inclusive, end exclusive). Otherwise forward goes to the next segment
    /// start and reverse to one frame before the previous segment's end, and with neither the
    /// cursor stays. With 40 ms frames and a previous end at 09:59:00, reverse gives 09:58:59.960.
    /// </summary>
    private static DateTimeOffset ResolveArchiveFrameStepCursor(
        IReadOnlyList<CameraCellViewModel> cells,
        DateTimeOffset cursorUtc,
        int direction,
        TimeSpan frameDuration)
    {
        var candidate = cursorUtc + TimeSpan.FromTicks(frameDuration.Ticks * direction);
        var segments = cells
            .SelectMany(cell => cell.ArchiveSegments)
            .OrderBy(segment => segment.StartUtc)
            .ToArray();
        if (segments.Length == 0 || segments.Any(segment => candidate >= segment.StartUtc && candidate < segment.EndUtc))
        {
            return candidate;
        }

        if (direction > 0)
        {
            return segments.FirstOrDefault(segment => segment.StartUtc > cursorUtc)?.StartUtc ?? cursorUtc;
        }

        var previous = segments.LastOrDefault(segment => segment.EndUtc <= cursorUtc);
        return previous is null ? cursorUtc : previous.EndUtc - frameDuration;
    }
}
