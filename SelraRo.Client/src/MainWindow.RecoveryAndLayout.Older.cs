/*
 * Keeps the video wall's archive and live playback running and lays out its grid.
 * RecoverArchiveDecoderAsync handles a decoder session that ended or stalled. It counts repeated
 * open failures on the same archive range, backs off, moves the shared archive cursor and clock,
 * bumps the cell's session version and rebuilds subscriptions. EnsureArchivePlaybackHealthAsync is
 * a watchdog, guarded by an interlocked flag, that rebuilds orphaned sessions, times out quality
 * handovers and hands stalled sessions to recovery. Pending sessions become active through
 * PromotePendingSession, which then reruns UpdateAudioRouting. The other helpers pick quality and
 * presentation size, format telemetry, reconnect with backoff after a disconnect, and apply grid
 * layouts from button tags.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recovers one archive slot after its decoder session ended (playbackEnded) or was flagged by
    /// the watchdog; it may move the shared archive cursor, then invalidates the slot by bumping
    /// the cell's session version so RebuildSubscriptionsAsync opens a fresh session.
    /// </summary>
    private async Task RecoverArchiveDecoderAsync(
        PlaybackSlot slot,
        DecoderSession session,
        bool playbackEnded = false)
    {
        // Ignore calls for a slot that was replaced or versioned out, or for a session the slot no
        // longer owns as active or pending.
        if (!IsCurrentPlaybackSlot(slot) ||
            !slot.IsArchive ||
            (slot.Active != session && slot.Pending != session))
            return;

        // An active session that ended before decoding any frame means the device returned no
        // archive for this request.
        if (playbackEnded && !session.HasDecodedFrame && slot.Active == session)
        {
            // Failures are counted only while the same source, direction and time window keep
            // failing; any other range restarts the count at 1.
            var range = (slot.Cell.ArchiveSourceKey,
                slot.ArchiveDirection,
                slot.ArchiveStartUtc.UtcTicks,
                slot.ArchiveEndUtc.UtcTicks);
            if (slot.ArchiveOpenFailureRange == range)
            {
                slot.ArchiveOpenFailures++;
            }
            else
            {
                slot.ArchiveOpenFailureRange = range;
                slot.ArchiveOpenFailures = 1;
            }

            var failures = slot.ArchiveOpenFailures;
            // The first two failures show a retry status; from the third failure on, the status
            // says the fragment is skipped.
            slot.Cell.StatusLabel = failures < 3
                ? "Устройство не отдало архив · повторная попытка…"
                : "Фрагмент недоступен · переход к следующей записи…";
            if (failures < 3)
            {
                try
                {
                    // Linear backoff: 350 ms after the first failure, 700 ms after the second;
                    // cancellation during shutdown just exits.
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(350 * failures),
                        _lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Re-check after the await, because the slot or its active session may have
                // changed while waiting.
                if (!IsCurrentPlaybackSlot(slot) || slot.Active != session)
                    return;
            }
            else
            {
                try
                {
                    // Third failure or later: wait one second, then, if this slot drives the
                    // archive clock, jump the cursor to the end of the failing range so playback
                    // moves past it.
                    await Task.Delay(TimeSpan.FromSeconds(1), _lifetime.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (!IsCurrentPlaybackSlot(slot) || slot.Active != session)
                    return;
                if (ResolveArchiveClockMaster() == slot)
                {
                    _archiveCursorUtc = slot.ArchiveEndUtc;
                    _archiveClockPrimed = false;
                    RestartArchiveClock();
                    // Every archive-mode cell shares the one cursor, so all of them are moved
                    // together.
                    foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
                        cell.ArchiveCursorUtc = _archiveCursorUtc;
                }
            }
        }

        // Watchdog restart (not an end): resync the shared cursor to the last frame actually
        // presented before the session is rebuilt.
        if (!playbackEnded && slot.Active == session)
        {
            var position = session.LastPresentedMediaPosition;
            if (position.HasValue && ResolveArchiveClockMaster() == slot)
            {
                // Example: start 10:00:00, position 00:00:30, direction -1 (reverse) gives cursor
                // 09:59:30; direction +1 gives 10:00:30.
                _archiveCursorUtc = slot.ArchiveStartUtc +
                    TimeSpan.FromTicks(position.Value.Ticks * slot.ArchiveDirection);
                // Clearing the primed flag before RestartArchiveClock makes the clock start from
                // the new cursor value.
                _archiveClockPrimed = false;
                RestartArchiveClock();
                foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
                    cell.ArchiveCursorUtc = _archiveCursorUtc;
            }
        }

        if (playbackEnded &&
            slot.Active == session &&
            ResolveArchiveClockMaster() == slot)
        {
            // How far the cursor still is from the range end; tolerance grows with speed, e.g.
            // speed 32 gives 8 s and speed 8 gives the 5 s floor.
            var distance = Math.Abs(
                (slot.ArchiveEndUtc - _archiveCursorUtc).TotalSeconds);
            var tolerance = Math.Max(5d, slot.ArchiveSpeed / 4d);
            // && binds tighter than ||, so: a session with frames snaps to the end unless it is
            // server archive still farther than tolerance; a session with no frames snaps only
            // within 3 s.
            if (session.HasDecodedFrame &&
                (!slot.Cell.IsServerArchiveMode || distance <= tolerance) ||
                !session.HasDecodedFrame && distance <= 3d)
            {
                _archiveCursorUtc = slot.ArchiveEndUtc;
                _archiveClockPrimed = false;
                RestartArchiveClock();
                foreach (var cell in _viewModel.Cells.Where(x => x.IsArchiveMode))
                {
                    cell.ArchiveCursorUtc = _archiveCursorUtc;
                    cell.IsArchivePlaying = _archivePlaying;
                    // Cells with no recording at the new cursor are marked as waiting rather than
                    // loading.
                    cell.IsArchiveWaitingForRecord = !cell.HasRecordAt(_archiveCursorUtc);
                }
            }
        }

        // Clear the frame and show loading unless the cell waits for a record; the version bump
        // makes IsCurrentPlaybackSlot reject the old slot so the rebuild replaces it.
        slot.Cell.ArchiveFrameReady = false;
        slot.Cell.IsArchiveMediaLoading = !slot.Cell.IsArchiveWaitingForRecord;
        slot.Cell.ArchiveSessionVersion++;
        try
        {
            await RebuildSubscriptionsAsync();
            // When a range ends during playback and no archive cell has a record at the cursor,
            // jump forward to the nearest record instead of idling in the gap.
            if (playbackEnded && _archivePlaying)
            {
                if (_viewModel.Cells
                    .Where(x => x.IsArchiveMode)
                    .All(x => !x.HasRecordAt(_archiveCursorUtc)))
                    await MoveArchiveCursorToNearestRecordV2Async(true);
            }
        }
        catch when (!_lifetime.IsCancellationRequested)
        {
            // Rebuild failures outside shutdown are not rethrown; the cell shows a reopening
            // status and the next watchdog pass can try again.
            slot.Cell.StatusLabel = "Повторное открытие архива…";
        }
    }

    /// <summary>
    /// Watchdog pass over archive cells; it performs at most one corrective action (rebuild or
    /// recovery) per call and then returns.
    /// </summary>
    private async Task EnsureArchivePlaybackHealthAsync()
    {
        // Runs only while archive playback is on; the CompareExchange lets a single pass run at a
        // time, and the flag is cleared in finally.
        if (!_archivePlaying ||
            Interlocked.CompareExchange(ref _archiveHealthRecoveryActive, 1, 0) != 0)
            return;

        try
        {
            // Checks cells in archive mode with a camera that have a record at the cursor, can
            // continue across a server gap, or already own an active archive session.
            var cells = _viewModel.Cells
                .Where(cell => cell.IsArchiveMode &&
                               cell.Camera != null &&
                               (cell.HasRecordAt(_archiveCursorUtc) ||
                                CanContinueServerArchiveAcrossGap(cell, _archiveCursorUtc) ||
                                _playbackSessions.TryGetValue(cell.Slot, out var existing) &&
                                existing.IsArchive &&
                                existing.Active != null))
                .ToArray();
            if (cells.Length == 0)
                return;

            foreach (var cell in cells)
            {
                // A cell without a matching live archive slot (missing, reassigned, version
                // mismatch or no active session) is orphaned; one rebuild covers all cells, so the
                // pass stops.
                if (!_playbackSessions.TryGetValue(cell.Slot, out var slot) ||
                    slot.Cell != cell ||
                    !slot.IsArchive ||
                    slot.ArchiveSessionVersion != cell.ArchiveSessionVersion ||
                    slot.Active == null)
                {
                    // slot may be null here, hence the null-conditional in the log text.
                    ClientDiagnostics.Write("archive-playback-watchdog",
                        $"rebuild orphaned session camera={cell.Camera.Id} slot={cell.Slot} " +
                        $"cellVersion={cell.ArchiveSessionVersion} slotVersion={slot?.ArchiveSessionVersion}");
                    await RebuildSubscriptionsAsync();
                    return;
                }

                var handover = slot.ArchiveHandover;
                if (handover != null)
                {
                    // A speed/quality handover gets an 8 second grace period before it counts as
                    // stuck.
                    if (DateTimeOffset.UtcNow - handover.StartedUtc < TimeSpan.FromSeconds(8))
                        continue;

                    // Stuck handover: drop and dispose the pending session in the background, bump
                    // the version and rebuild the transport from scratch.
                    var pending = slot.Pending;
                    slot.Pending = null;
                    slot.ArchiveHandover = null;
                    cell.IsQualityTransitioning = false;
                    if (pending != null)
                        _ = DisposeDecoderSessionAsync(pending);
                    ClientDiagnostics.Write("archive-speed-handover",
                        $"timeout camera={cell.Camera.Id} speed={cell.ArchiveSpeed:0.##}; rebuilding transport");
                    cell.ArchiveSessionVersion++;
                    await RebuildSubscriptionsAsync();
                    return;
                }

                var active = slot.Active;
                // Progress stalled for more than 3 s; packets seen in the last 2 s mean the source
                // is still delivering.
                if (active.IsPlaybackProgressStale(TimeSpan.FromSeconds(3)))
                {
                    var sourceAlive = !active.IsPacketStale(TimeSpan.FromSeconds(2));
                    // Between 3 and 8 s of stall with a live source only shows a preparing status;
                    // otherwise recovery runs if TryStartRecovery admits it.
                    if (sourceAlive && !active.IsPlaybackProgressStale(TimeSpan.FromSeconds(8)))
                    {
                        cell.IsArchiveMediaLoading = true;
                        cell.StatusLabel = "Подготовка кадров архива…";
                    }
                    else if (active.TryStartRecovery())
                    {
                        ClientDiagnostics.Write("archive-playback-watchdog",
                            $"restart stalled session camera={cell.Camera.Id} slot={cell.Slot} " +
                            $"speed={_archiveSpeed:0.##} cursor={_archiveCursorUtc:O} " +
                            $"lastPosition={active.LastMediaPosition} sourceAlive={sourceAlive}");
                        cell.IsArchiveMediaLoading = true;
                        cell.StatusLabel = "Автовосстановление архива…";
                        // Passing false resyncs the cursor to the last presented position before
                        // rebuilding.
                        await RecoverArchiveDecoderAsync(slot, active, false);
                        return;
                    }
                }
            }
        }
        catch (Exception ex) when (!_lifetime.IsCancellationRequested)
        {
            ClientDiagnostics.Write("archive-playback-watchdog", ex.ToString());
        }
        finally
        {
            // Always releases the reentrancy flag, even after an exception or early return.
            Interlocked.Exchange(ref _archiveHealthRecoveryActive, 0);
        }
    }

    /// <summary>
    /// A slot is current only if it is still the registered entry for its slot index and, for
    /// archive, its version matches the cell's; bumping the cell version retires the slot.
    /// </summary>
    private bool IsCurrentPlaybackSlot(PlaybackSlot slot)
        => _playbackSessions.TryGetValue(slot.Slot, out var current) &&
           current == slot &&
           (!slot.IsArchive || slot.ArchiveSessionVersion == slot.Cell.ArchiveSessionVersion);

    /// <summary>
    /// Picks the slot that drives the shared archive clock: among active archive slots not waiting
    /// for a record, those decoding and progressing within 3 s first, then the selected cell, then
    /// lowest slot index.
    /// </summary>
    private PlaybackSlot? ResolveArchiveClockMaster()
    {
        var selectedCell = _viewModel.SelectedCell;
        return _playbackSessions.Values
            .Where(x => x.IsArchive && x.Active != null && !x.Cell.IsArchiveWaitingForRecord)
            .OrderByDescending(x => x.Active.HasDecodedFrame &&
                                    !x.Active.IsPlaybackProgressStale(TimeSpan.FromSeconds(3)))
            .ThenByDescending(x => x.Cell == selectedCell)
            .ThenBy(x => x.Slot)
            .FirstOrDefault();
    }

    /// <summary>
    /// Starts decoding at another quality beside the active session; PromotePendingSession swaps it
    /// in once it has a bitmap.
    /// </summary>
    private void BeginQualityHandover(PlaybackSlot slot, StreamQuality quality)
    {
        // Asking again for the quality already pending is a no-op; a pending session at another
        // quality is disposed and replaced.
        if (slot.Pending != null && slot.Pending.Quality == quality)
            return;

        if (slot.Pending != null)
        {
            var pending = slot.Pending;
            slot.Pending = null;
            _ = DisposeDecoderSessionAsync(pending);
        }

        slot.Cell.IsQualityTransitioning = true;
        slot.Cell.StatusLabel = "Подготовка " + QualityName(quality) + "…";
        slot.Pending = CreateDecoderSession(slot, quality, null, null, false, null, null, true);
    }

    /// <summary>
    /// Swaps a pending session in once it has a bitmap; calls for a session that is no longer
    /// pending are ignored.
    /// </summary>
    private void PromotePendingSession(PlaybackSlot slot, DecoderSession session)
    {
        if (slot.Pending != session || session.Bitmap == null)
            return;

        var handover = slot.ArchiveHandover;
        var previous = slot.Active;
        slot.Active = session;
        slot.Pending = null;
        // Archive range, speed and direction from a handover are applied only when the handover
        // belongs to this exact session.
        if (slot.IsArchive && handover?.Session == session)
        {
            slot.ArchiveStartUtc = handover.StartUtc;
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
            ? slot.Cell.IsServerArchiveMode ? "Архив сервера" : "Архив устройства"
            : "Живое видео";
        ApplyTelemetry(slot.Cell, session.Telemetry);
        // The previous session is disposed only after the cell shows the new bitmap, so the cell
        // is not left without a frame.
        if (previous != null)
            _ = DisposeDecoderSessionAsync(previous);
        // The active decoder changed, so audio must be rerouted to it.
        UpdateAudioRouting();
    }

    /// <summary>
    /// Recomputes the audio route across all slots: archive audio plays through the slot's active
    /// decoder, live audio through a separate live decoder, and every other decoder is muted.
    /// </summary>
    private void UpdateAudioRouting()
    {
        string? routeKey = null;
        PlaybackSlot? liveSlot = null;
        PlaybackSlot? gainSlot = null;
        foreach (var slot in _playbackSessions.Values)
        {
            var route = CameraAudioRoute.Resolve(
                slot.CameraId,
                slot.Cell.IsAudioEnabled,
                slot.IsArchive,
                slot.ArchiveSessionVersion,
                _archivePlaying,
                slot.ArchiveDirection,
                slot.ArchiveSpeed,
                slot.Cell.IsArchiveWaitingForRecord);
            var liveAudio = route != null && !slot.IsArchive;
            var archiveAudio = route != null && slot.IsArchive;
            // Live-view and pending decoders are always muted; live sound comes only from
            // _liveAudioDecoder.
            if (slot.LiveActive != null)
                slot.LiveActive.AudioEnabled = false;
            if (slot.LivePending != null)
                slot.LivePending.AudioEnabled = false;
            if (slot.Active != null)
                slot.Active.Decoder.AudioEnabled = archiveAudio;
            if (slot.Pending != null)
                slot.Pending.Decoder.AudioEnabled = false;
            // When several slots resolve a route, the last one in the loop wins both the route and
            // the gain.
            if (liveAudio)
            {
                liveSlot = gainSlot = slot;
                routeKey = route;
            }
            else if (archiveAudio)
            {
                gainSlot = slot;
                routeKey = route;
            }
        }

        // Gain is applied on every call, even when the route is unchanged.
        if (gainSlot != null)
            _audioOutput.SetGain(gainSlot.Cell.AudioGainDb);
        // An unchanged route keeps the existing output and live decoder.
        if (string.Equals(_audioRouteKey, routeKey, StringComparison.Ordinal))
            return;

        _audioRouteKey = routeKey;
        // A live route gets a fresh GUID suffix, so each new live decoder writes under a route key
        // distinct from any earlier one, even for the same camera.
        var outputRoute = liveSlot != null
            ? routeKey + ":" + Guid.NewGuid().ToString("N")
            : routeKey;
        _audioOutput.SetRoute(outputRoute);

        // The old live decoder is muted and disposed in the background before any replacement is
        // created.
        var previousDecoder = _liveAudioDecoder;
        if (previousDecoder != null)
        {
            _liveAudioDecoder = null;
            previousDecoder.AudioEnabled = false;
            _ = previousDecoder.DisposeAsync();
        }

        if (liveSlot != null)
        {
            var live = liveSlot;
            var decoder = new LibAvVideoDecoder(
                live.CameraId,
                StreamQuality.Main,
                () => _connection.BuildMediaUri(live.CameraId, StreamQuality.Main),
                true,
                true,
                0d,
                false,
                1,
                false,
                true);
            // Each frame is written tagged with this decoder's route key.
            decoder.AudioFrameReady += frame => _audioOutput.Write(frame, outputRoute);
            decoder.AudioEnabled = true;
            _liveAudioDecoder = decoder;
        }
    }

    /// <summary>
    /// Slider changes reach the output only for a cell whose audio is enabled.
    /// </summary>
    private void AudioGain_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is Slider slider &&
            slider.DataContext is CameraCellViewModel cell &&
            cell.IsAudioEnabled)
            _audioOutput.SetGain(e.NewValue);
    }

    private void AudioGain_PreviewMouseWheel(
        object sender,
        MouseWheelEventArgs e)
    {
        // Each wheel event moves the slider one unit in the wheel's direction, clamped to its
        // range; marking it handled keeps the wheel from also reaching parent handlers.
        if (sender is Slider slider)
            slider.Value = Math.Clamp(
                slider.Value + Math.Sign(e.Delta),
                slider.Minimum,
                slider.Maximum);
        e.Handled = true;
    }

    /// <summary>
    /// Releases any held frame before disposing the decoder and again in finally, so a frame
    /// produced during disposal or a throwing dispose is still released.
    /// </summary>
    private static async Task DisposeDecoderSessionAsync(DecoderSession session)
    {
        session.ReleasePendingFrame();
        try
        {
            await session.Decoder.DisposeAsync();
        }
        finally
        {
            session.ReleasePendingFrame();
        }
    }

    /// <summary>
    /// No descriptor gives Sub; otherwise a manual override wins, else Main when the cell is wider
    /// than the threshold (e.g. threshold 960, width 1200 gives Main).
    /// </summary>
    private StreamQuality ResolveDesiredQuality(CameraCellViewModel cell)
    {
        var descriptor = cell.Camera?.Descriptor;
        if (descriptor == null)
            return StreamQuality.Sub;

        var quality = cell.ManualQualityOverride ??
                      (cell.PixelWidth > _settings.MainStreamWidthThresholdPixels
                          ? StreamQuality.Main
                          : StreamQuality.Sub);
        // Falls back to whichever stream the camera actually has, e.g. Main requested on a
        // Sub-only camera gives Sub.
        if (quality == StreamQuality.Main && !descriptor.HasMain && descriptor.HasSub)
            return StreamQuality.Sub;
        if (quality != StreamQuality.Main && !descriptor.HasSub && descriptor.HasMain)
            return StreamQuality.Main;
        return quality;
    }

    /// <summary>
    /// Returns 30 for every cell; the cell is not read.
    /// </summary>
    private static int ResolvePresentationFramesPerSecond(CameraCellViewModel cell)
        => 30;

    private static void ApplyPresentationSize(
        LibAvVideoDecoder decoder,
        CameraCellViewModel cell)
        => decoder.SetPresentationSize(
            NormalizePresentationDimension(cell.PixelWidth),
            NormalizePresentationDimension(cell.PixelHeight));

    private static void ApplyPresentationSize(
        LiveStreamSubscription subscription,
        CameraCellViewModel cell)
        => subscription.SetPresentationSize(
            NormalizePresentationDimension(cell.PixelWidth),
            NormalizePresentationDimension(cell.PixelHeight));

    /// <summary>
    /// Non-finite or non-positive sizes give 0; others round half away from zero and clamp to
    /// 2..8192, e.g. 0.6 gives 2 and 1919.5 gives 1920.
    /// </summary>
    private static int NormalizePresentationDimension(double value)
    {
        if (!double.IsFinite(value) || value <= 0d)
            return 0;
        return Math.Clamp(
            (int)Math.Round(value, MidpointRounding.AwayFromZero),
            2,
            8192);
    }

    /// <summary>
    /// Estimates device-pixel cell sizes from the wall size before real sizes are measured; it only
    /// fills cells whose width or height is still unset.
    /// </summary>
    private void SetEstimatedCellWidths()
    {
        if (_viewModel.Columns <= 0 ||
            _viewModel.Rows <= 0 ||
            VideoWall.ActualWidth <= 0d ||
            VideoWall.ActualHeight <= 0d)
            return;

        var dpi = VisualTreeHelper.GetDpi(VideoWall);
        // Two units per column (or row) are taken off first, e.g. width 1920, 4 columns, DPI scale
        // 1.5 gives (1920 - 8) / 4 * 1.5 = 717.
        var width = Math.Max(0d, VideoWall.ActualWidth - _viewModel.Columns * 2) /
                    _viewModel.Columns * dpi.DpiScaleX;
        var height = Math.Max(0d, VideoWall.ActualHeight - _viewModel.Rows * 2) /
                     _viewModel.Rows * dpi.DpiScaleY;
        foreach (var cell in _viewModel.Cells)
        {
            if (cell.PixelWidth <= 0d)
                cell.PixelWidth = width;
            if (cell.PixelHeight <= 0d)
                cell.PixelHeight = height;
        }
    }

    /// <summary>
    /// Any quality other than Main is labelled SUB.
    /// </summary>
    private static string QualityName(StreamQuality quality)
        => quality != StreamQuality.Main ? "SUB" : "MAIN";

    private static void ApplyTelemetry(
        CameraCellViewModel cell,
        VideoTelemetry telemetry)
    {
        // Missing bitrate, frame rate or codec blanks the label instead of showing partial data.
        if (telemetry.BitsPerSecond <= 0d ||
            telemetry.FramesPerSecond <= 0d ||
            string.IsNullOrWhiteSpace(telemetry.Codec))
        {
            cell.TelemetryLabel = string.Empty;
            return;
        }

        // Megabits from 1,000,000 up, e.g. 2,500,000 gives 2.50; below that kilobits, e.g. 750,000
        // gives 750.
        var bitrate = telemetry.BitsPerSecond >= 1_000_000d
            ? $"{telemetry.BitsPerSecond / 1_000_000d:0.00} мб/с"
            : $"{telemetry.BitsPerSecond / 1000d:0} кб/с";
        var resolution = telemetry.Width > 0 && telemetry.Height > 0
            ? $"{telemetry.Width}x{telemetry.Height}"
            : "—";
        cell.TelemetryLabel =
            $"{telemetry.Codec} {resolution}\n{bitrate} FPS: {telemetry.FramesPerSecond:0.0}";
    }

    /// <summary>
    /// On a lost server connection: mark every cell disconnected, stop playback, then run the
    /// reconnect loop if this window wins reconnect ownership.
    /// </summary>
    private async Task HandleDisconnectedAsync()
    {
        if (_closing)
            return;

        // Cached recording states are dropped and each cell gets a synthetic not-recording state
        // with reason disconnected.
        _recordingStates.Clear();
        _viewModel.SetConnected(false);
        foreach (var cell in _viewModel.Cells)
        {
            cell.IsPlaying = false;
            cell.IsQualityTransitioning = false;
            ScheduleCellConnectionLost(cell);
            cell.StatusLabel = "Нет подключения";
            cell.SetRecordingState(new RecordingStateMessage(
                "recording_state",
                cell.Camera?.Id ?? 0,
                false,
                false,
                "disconnected",
                DateTimeOffset.UtcNow,
                null));
        }

        await StopPlaybackAsync(false);
        // Only the owner reconnects; other windows return after stopping their own playback.
        if (!_monitorCoordinator.TryOwnReconnect())
            return;

        try
        {
            // Cancels and replaces any previous reconnect token, linked to the window lifetime so
            // closing stops the loop.
            _reconnectLifetime?.Cancel();
            _reconnectLifetime?.Dispose();
            _reconnectLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            await ReconnectLoopAsync(_reconnectLifetime.Token);
        }
        finally
        {
            // Ownership is released however the loop ends.
            _monitorCoordinator.ReleaseReconnect();
        }
    }

    /// <summary>
    /// Retries until connected, cancelled, closing, or rejected for bad credentials.
    /// </summary>
    private async Task ReconnectLoopAsync(CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (!_closing && !cancellationToken.IsCancellationRequested)
        {
            attempt++;
            try
            {
                _viewModel.FooterStatus =
                    $"Сервер недоступен · повторное подключение, попытка {attempt}";
                // Delays per attempt: 1, 2, 4, 8, 16 s, then 30 s (1 << 5 = 32 is capped at 30).
                var delaySeconds = attempt <= 1
                    ? 1
                    : Math.Min(30, 1 << Math.Min(5, attempt - 1));
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);

                // The last working endpoint is tried first, then cached ones, with
                // case-insensitive duplicates removed.
                var endpoints = new[] { _lastEndpoint }
                    .Concat(_settings.CachedServerEndpoints)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                foreach (var endpoint in endpoints)
                {
                    try
                    {
                        // Each endpoint gets its own 20 second timeout linked to the loop token.
                        using var endpointTimeout =
                            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        endpointTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                        await _connection.ConnectAsync(
                            endpoint,
                            _lastUsername,
                            _lastPassword,
                            endpointTimeout.Token);
                        _lastEndpoint = endpoint;
                        _monitorCoordinator.NotifyConnected();
                        try
                        {
                            // A saved-views refresh failure is logged and does not undo the
                            // successful reconnect.
                            await RefreshSavedViewsV2Async(cancellationToken);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            ClientDiagnostics.Write("saved-views-reconnect", ex);
                        }
                        return;
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Rejected credentials propagate to the outer handler, which returns to
                        // the login screen.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        ClientDiagnostics.Write(
                            "control-reconnect-candidate-failed",
                            $"endpoint={endpoint}; {ex}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Loop cancellation ends reconnecting.
                break;
            }
            catch (UnauthorizedAccessException ex)
            {
                _viewModel.LoginError = ex.Message;
                ReturnToLogin();
                break;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Tag is "rowsxcolumns", e.g. "2x3" gives 2 rows and 3 columns; malformed tags are ignored.
    /// </summary>
    private async void LayoutButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
            return;

        var parts = tag.Split('x');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var rows) ||
            !int.TryParse(parts[1], out var columns))
            return;

        // With the hardware wall active, the grid is sent there and the local wall stays
        // unchanged.
        if (_hardwareWallActive)
        {
            await HardwareWall.SetGridAsync(rows, columns);
            return;
        }

        // Forgets the layout saved before fullscreen, so exiting fullscreen cannot restore an
        // older grid.
        _layoutBeforeFullscreen = null;
        _viewModel.SetLayout(rows, columns, null);
        await RebuildSubscriptionsAsync();
        UpdateGlobalArchiveToggleStateV2();
    }

    /// <summary>
    /// Same "rowsxcolumns" tag format, applied through ApplyLayoutV2Async.
    /// </summary>
    private async void LayoutPresetV2_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
            return;

        var parts = tag.Split('x');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var rows) ||
            !int.TryParse(parts[1], out var columns))
            return;

        await ApplyLayoutV2Async(rows, columns);
    }

    private async void SpecialLayoutPresetV2_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
            return;

        // On the hardware wall the tag is sent as an integer layout number for the selected screen
        // and window, so it must be numeric text there.
        if (_hardwareWallActive)
        {
            LayoutMenuButton.IsChecked = false;
            await HardwareWall.CommandAsync("layout", new
            {
                screen = HardwareWall.SelectedScreen,
                window = HardwareWall.SelectedWindow,
                layout = int.Parse(tag)
            });
            return;
        }

        // The archive toggle is read before the layout changes, so the new cells re-enter global
        // archive mode instead of going live.
        bool globalArchive = GlobalArchiveToggle.IsChecked == true;
        _layoutBeforeFullscreen = null;
        _viewModel.SetSpecialLayout(tag);
        LayoutMenuButton.IsChecked = false;
        if (globalArchive)
            await EnterGlobalArchiveModeV2Async();
        else
            await RebuildSubscriptionsAsync();
    }

    private void OpenCustomLayoutV2_Click(
        object sender,
        RoutedEventArgs e)
    {
        LayoutMenuButton.IsChecked = false;
        CustomLayoutPopup.IsOpen = true;
    }

    /// <summary>
    /// Tag is "axis:delta", e.g. "rows:1" or "columns:-1"; the changed axis is clamped to 1..8 and
    /// a grid over 64 cells is refused.
    /// </summary>
    private async void CustomLayoutAdjustV2_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
            return;

        var parts = tag.Split(':');
        if (parts.Length != 2 ||
            !int.TryParse(parts[1], out var delta) ||
            !int.TryParse(CustomLayoutRowsText.Text, out var rows) ||
            !int.TryParse(CustomLayoutColumnsText.Text, out var columns))
            return;

        // An axis name other than rows or columns leaves both values unchanged and reapplies them.
        if (parts[0] == "rows")
            rows = Math.Clamp(rows + delta, 1, 8);
        else if (parts[0] == "columns")
            columns = Math.Clamp(columns + delta, 1, 8);

        if (rows * columns > 64)
            return;

        CustomLayoutRowsText.Text = rows.ToString();
        CustomLayoutColumnsText.Text = columns.ToString();
        await ApplyLayoutV2Async(rows, columns);
    }

    /// <summary>
    /// Applies the typed values as parsed; this handler clamps neither value.
    /// </summary>
    private async void ApplyCustomLayoutV2_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!int.TryParse(CustomLayoutRowsText.Text, out var rows) ||
            !int.TryParse(CustomLayoutColumnsText.Text, out var columns))
            return;

        await ApplyLayoutV2Async(rows, columns);
    }
}
