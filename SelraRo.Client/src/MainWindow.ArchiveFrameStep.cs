/*
 * Steps every archive-mode tile one frame forward or back together, led by a master tile.
 * SyncArchiveFrameAsync pauses playback and reads the master's current position. It then visits
 * the master first and each other tile, and finds a neighbouring frame from a buffered recorder
 * decoder, a decoder frame search or a file probe, staging it in that tile's frame history. Frames
 * are committed only if the shared cursor, workspace version and playback state still match their
 * values at the start. Committing moves the shared cursor and saves each tile's stepped history
 * for the next step.
 */
using SelraRo.Client.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ApiServices = SelraRo.Client.Services;
using SelraRo.Client.Models;

#pragma warning disable IL2026, IL3051

#pragma warning disable IL2026, IL3050, IL3051
namespace SelraRo.Client;

public partial class MainWindow : Window
{
    private enum ArchiveCursorDomain
    {
        Calendar = 0,
        Navigation = 1,
    }

    /// <summary>
    /// direction is negative for a step back and positive for a step forward. It is passed
    /// unchanged to the buffered step, the decoder search and the file probe, and its sign picks
    /// the footer text.
    /// </summary>
    private async Task SyncArchiveFrameAsync(int direction)
    {
        // While the workspace is switching, the request is dropped rather than queued.
        if (_operatorWorkspaceSwitching)
        {
            return;
        }

        // Captured before any await, so the commit check can tell whether the workspace changed
        // while frames were being fetched.
        int operatorWorkspaceVersion = _operatorWorkspaceVersion;
        // Не запускаем второй покадровый шаг, пока не завершён предыдущий.
        if (Interlocked.CompareExchange(ref _archiveFrameStepActive, 1, 0) != 0)
        {
            return;
        }

        try
        {
            // If _archivePlaying is still set after toggling, the checks after each tile return
            // without committing anything.
            if (_archivePlaying)
            {
                await ToggleArchivePlaybackV2Async();
            }

            // Покадровый режим должен действовать на все плитки в архиве.
            CameraCellViewModel[] archiveCells = _viewModel.Cells
                .Where(static cell => cell.IsArchiveMode && cell.Camera != null)
                .ToArray();
            // With no archive tile there is nothing to step, and the footer is left as it was.
            if (archiveCells.Length == 0)
            {
                return;
            }

            // The selected tile leads only when it is itself an archive tile with a camera;
            // otherwise the first archive tile in grid order leads.
            CameraCellViewModel master = _viewModel.SelectedCell is { IsArchiveMode: true, Camera: not null } selected
                ? selected : archiveCells[0];
            DateTimeOffset current = master.ArchiveCursorUtc;
            // Пока плитка не делала покадровых шагов, берём позицию последнего
            // показанного кадра декодера.
            if (!_steppedArchiveFrames.ContainsKey(master)
                && _playbackSessions.TryGetValue(master.Slot, out PlaybackSlot? masterSlot))
            {
                // The navigation time is preferred. The fallback maps decoder media time back to
                // wall time: a start of T, a media position of 2 s and direction -1 give T minus 2
                // s.
                if (masterSlot.Active?.LastPresentedNavigationUtc is { } presented)
                {
                    current = presented;
                }
                else if (masterSlot.Active?.LastPresentedMediaPosition is { } deliveredMedia)
                {
                    current = masterSlot.ArchiveStartUtc + TimeSpan.FromTicks(
                        deliveredMedia.Ticks * masterSlot.ArchiveDirection);
                }
            }
            // The shared cursor at the start of the step; if any other navigation moves it
            // meanwhile, this step gives up instead of overwriting the newer position.
            DateTimeOffset expectedMaster = _archiveCursorUtc;
            // Each tile's camera, source and session version as first seen. After all awaits these
            // are used to discard frames staged for a tile that has since been reassigned.
            Dictionary<CameraCellViewModel, (int CameraId, string Source, int Version)> expectations =
                archiveCells.ToDictionary(
                    cell => cell,
                    static cell => (cell.Camera!.Id, cell.ArchiveSourceKey, cell.ArchiveSessionVersion));
            // A 64 MiB history budget split evenly between tiles, so four tiles get 16 MiB each
            // for their cached frames.
            long frameHistoryBudget = 64L * 1024 * 1024 / archiveCells.Length;
            List<(CameraCellViewModel Cell, ArchiveFrameHistory History, ArchiveFrameHistory.Entry Frame)>
                stagedSteps = [];
            var bufferedSteps = new Dictionary<CameraCellViewModel, (DecoderSession Decoder, Guid Generation)>();
            // Этот тайм-аут ограничивает один UI-шаг.
            using CancellationTokenSource stepCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            stepCts.CancelAfter(TimeSpan.FromSeconds(25));
            // Ordering by a bool puts the master first, so a frame it finds becomes stagedSteps[0]
            // and serves as every follower's anchor.
            foreach (CameraCellViewModel cell in archiveCells.OrderByDescending(cell => cell == master))
            {
                var cameraId = cell.Camera!.Id;
                var sourceKey = cell.ArchiveSourceKey;
                var cellVersion = cell.ArchiveSessionVersion;
                // The fresh empty history stays when neither a matching stepped history nor an
                // active archive decoder exists. In that case no anchor entry is found, and only
                // the buffered path can yield a frame.
                ArchiveFrameHistory? cachedHistory = new();
                // A stepped history is reused only while the tile shows the same camera, source
                // and cursor it had after its last step.
                if (_steppedArchiveFrames.TryGetValue(cell, out var present)
                    && present.CameraId == cameraId
                    && present.SourceKey == sourceKey
                    && present.Cursor == cell.ArchiveCursorUtc)
                {
                    cachedHistory = present.History;
                }
                else if (_playbackSessions.TryGetValue(cell.Slot, out var archiveSlot) && archiveSlot.IsArchive
                    && archiveSlot.Active is { } activeSlotDecoder)
                {
                    cachedHistory = activeSlotDecoder.FrameHistory;
                }
                // If the master staged nothing, FirstOrDefault returns a default tuple whose Frame
                // is null, so followers fall back to the master's current time.
                DateTimeOffset anchor = cell != master
                    ? stagedSteps.FirstOrDefault().Frame?.TimestampUtc ?? current
                    : current;
                ArchiveFrameHistory.Entry? probeResult = null;

                // Уже показанный кадр истории, от которого считается шаг:
                // для ведущей плитки — точное совпадение, для остальных — ближайший.
                ArchiveFrameHistory.Entry? anchorEntry = cachedHistory.Frames
                    .FirstOrDefault(entry => entry.TimestampUtc == anchor);
                // Followers snap to their closest cached frame, so tiles with different frame
                // rates step from a moment they actually showed. MinBy yields null on an empty
                // history.
                if (cell != master)
                {
                    anchorEntry = cachedHistory.Frames
                        .MinBy(entry => Math.Abs((entry.TimestampUtc - anchor).Ticks));
                }
                if (anchorEntry is not null)
                {
                    anchor = anchorEntry.TimestampUtc;
                }

                // recorder-backed buffered архив: F/B выбирают SourceTimestamp
                // уже проигранного кадра.
                if (_playbackSessions.TryGetValue(cell.Slot, out var bufferedSlot)
                    && bufferedSlot.IsArchive
                    && bufferedSlot.Active is { Decoder.IsBufferedRecorderArchive: true } bufferedDecoder)
                {
                    // Buffered recorder archives ignore the history anchor and step from the
                    // decoder's last painted position, falling back to the tile's cursor.
                    anchor = bufferedDecoder.LastPresentedNavigationUtc ?? cell.ArchiveCursorUtc;
                    cachedHistory = bufferedDecoder.FrameHistory;
                    var outcome = await StepBufferedArchivePaintedFrameAsync(
                        cell, bufferedSlot, bufferedDecoder, anchor, direction,
                        cellVersion, expectedMaster, stepCts.Token);
                    probeResult = outcome.Frame;
                    // Recording the tile here marks it at commit as served by its buffered
                    // decoder, so no stepped history is kept for it.
                    bufferedSteps[cell] = (bufferedDecoder, outcome.RequestGeneration);
                }
                else if (_playbackSessions.TryGetValue(cell.Slot, out var stepSlot)
                    && stepSlot.Active is { } stepDecoder
                    && (anchorEntry?.SourceTimestamp) is { } sourceTimestamp)
                {
                    // The finally block resets this label if the step ends before the tile is
                    // committed.
                    cell.StatusLabel = "Подготовка соседнего кадра…";
                    // The wall-to-media mapping is reversed here: an anchor 5 s after the start
                    // with direction -1 gives a target of -5 s.
                    TimeSpan mediaDelta = anchor - stepSlot.ArchiveStartUtc;
                    TimeSpan target = TimeSpan.FromTicks(mediaDelta.Ticks * stepSlot.ArchiveDirection);
                    // The decoder search runs only at speed 1 or slower. When it finds nothing,
                    // the file probe below runs, but only for forward-direction archives.
                    DecodedVideoFrame? buffered = stepSlot.ArchiveSpeed <= 1
                        ? await stepDecoder.Decoder.FindArchiveFrameAsync(
                            sourceTimestamp, target, direction, stepCts.Token)
                        : null;
                    try
                    {
                        if (buffered?.Position is { } bufferedMediaPosition)
                    {
                        // Frozen so the bitmap can be kept in history and shown on the UI after
                        // the decoder frame is disposed.
                        BitmapSource previous = BitmapSource.Create(
                                buffered.Width, buffered.Height, 96, 96,
                                System.Windows.Media.PixelFormats.Bgra32,
                                null, buffered.Pixels, buffered.Stride);
                        previous.Freeze();
                        // The found frame's offset from the target is added to the anchor: a
                        // position of 5.04 s against a target of 5.00 s gives the anchor plus 40
                        // ms.
                        probeResult = new ArchiveFrameHistory.Entry(
                            anchor + TimeSpan.FromTicks(
                                (bufferedMediaPosition - target).Ticks * stepSlot.ArchiveDirection), previous,
                            buffered.SourceTimestamp);
                    }

                    if (probeResult is null && stepSlot.ArchiveDirection == 1)
                    {
                        var previousFile = await ArchiveFrameProbe.FindAsync(
                            cameraId,
                            stepDecoder.Decoder.ArchiveReplayUri,
                            stepSlot.ArchiveStartUtc, anchor, direction, stepCts.Token);
                        if (previousFile is not null)
                        {
                            probeResult = previousFile;
                        }
                    }
                    }
                    finally
                    {
                        // Кадр FindArchiveFrameAsync освобождается и при исключении.
                        buffered?.Dispose();
                    }
                }

                if (_archivePlaying || _archiveCursorUtc != expectedMaster)
                {
                    // В пути запустилось воспроизведение либо другой переход
                    // уже изменил общую точку покадровой проверки.
                    return;
                }

                // A tile reassigned during the awaits is skipped, but the loop goes on because
                // other tiles may still be valid.
                if (cell.Camera?.Id != cameraId
                    || !cell.IsArchiveMode
                    || cell.ArchiveSourceKey != sourceKey
                    || cell.ArchiveSessionVersion != cellVersion)
                {
                    continue;
                }

                if (probeResult is not null)
                {
                    // Adding the frame before commit means the next step from it finds an exact
                    // anchor match in this history.
                    cachedHistory.Add(probeResult.TimestampUtc, probeResult.Image,
                        frameHistoryBudget, probeResult.SourceTimestamp);
                    stagedSteps.Add((cell, cachedHistory, probeResult));
                }
            }

            // Rechecked after the loop because the last tile's await may have let the cursor, the
            // workspace or the playback state change.
            if (expectedMaster != _archiveCursorUtc
                || operatorWorkspaceVersion != _operatorWorkspaceVersion
                || _archivePlaying)
            {
                return;
            }

            // Отбрасываем шаги плиток, которые за время ожидания сменили камеру,
            // источник или сессию; если кадров не осталось, курсоры не трогаем.
            stagedSteps.RemoveAll(staged =>
                !expectations.TryGetValue(staged.Cell, out var expectation)
                || staged.Cell.Camera?.Id != expectation.CameraId
                || !staged.Cell.IsArchiveMode
                || staged.Cell.ArchiveSourceKey != expectation.Source
                || staged.Cell.ArchiveSessionVersion != expectation.Version);
            if (stagedSteps.Count == 0)
            {
                // This is also reached when every staged frame was discarded as stale, so no
                // cursor moves.
                _viewModel.FooterStatus = "Соседний кадр в доступной записи не найден";
                return;
            }

            // Через буфер возвращается только кадр с настоящим SourceTimestamp его
            // recorder. Тот же кадр важно не привязывать к внешнему календарному
            // offset'у: bufferedSteps уже означает источник навигации.
            CameraCellViewModel commitMaster = stagedSteps[0].Cell;
            if (bufferedSteps.TryGetValue(commitMaster, out var stepped)
                && stepped.Decoder.Decoder.UsesRelativeRecorderArchiveClock)
            {
                // Визуальная точка plugin-архива относительна loop start,
                // поэтому переносится навигационный, а не календарный курсор.
                SetArchiveNavigationCursor(stagedSteps[0].Frame.TimestampUtc, stepped.Decoder.Decoder);
            }
            else
            {
                // All other cases, including the decoder-search and file-probe paths, move the
                // calendar cursor to the master's new frame time.
                SetArchiveCalendarCursor(stagedSteps[0].Frame.TimestampUtc);
            }

            // Синхронизируем курсор всех плиток с новым временем.
            _archiveDirection = 1;
            // Both the shared direction and each tile's direction become forward, whichever way
            // the step went.
            _archiveClockPrimed = false;
            RestartArchiveClock();
            foreach (var staged in stagedSteps)
            {
                CameraCellViewModel cell = staged.Cell;
                // Новый кадр уже готов, поэтому состояние плитки меняется сразу.
                cell.Frame = staged.Frame.Image;
                // Each tile keeps its own frame time, so a follower can differ from the master by
                // its nearest-frame offset.
                cell.ArchiveCursorUtc = staged.Frame.TimestampUtc;
                cell.ArchiveDirection = 1;
                cell.ArchiveFrameReady = true;
                cell.IsArchiveMediaLoading = false;
                cell.IsArchivePlaying = false;
                cell.StatusLabel = "Архив: пауза";
                if (bufferedSteps.ContainsKey(cell))
                {
                    // Buffered-декодер уже продолжает обслуживать её курсор.
                    // FSA-история остаётся fallback-путём только для остальных.
                    _steppedArchiveFrames.Remove(cell);
                }
                else
                {
                    // Saved together with the committed cursor, so the next step reuses this
                    // history only if nothing has moved the tile since.
                    _steppedArchiveFrames[cell] = (
                        cell.Camera!.Id, cell.ArchiveSourceKey, cell.ArchiveCursorUtc, staged.History);
                }
            }

            // Убираем сохранённые шаги плиток, которые больше не участвуют в шаге.
            foreach (CameraCellViewModel cell in _steppedArchiveFrames.Keys
                .Where(cell => !archiveCells.Contains(cell)).ToArray())
            {
                // Drops saved histories of tiles no longer in archive mode, so a later return to
                // the archive starts from the decoder rather than an old frame.
                _steppedArchiveFrames.Remove(cell);
            }
            UpdateAudioRouting();

            _viewModel.FooterStatus = direction < 0 ? "Архив: предыдущий кадр" : "Архив: следующий кадр";
        }
        catch (OperationCanceledException)
        {
            // Raised by the 25-second step timeout or by the window lifetime token, and staged
            // frames are not committed.
            _viewModel.FooterStatus = "Подготовка кадра отменена или истёк тайм-аут";
        }
        catch (Exception ex)
        {
            // Any other failure also ends the step without committing, and its message goes to the
            // footer.
            _viewModel.FooterStatus = "Покадровый шаг: " + ex.Message;
        }
        finally
        {
            // Снимаем статус подготовки с плиток, шаг которых не завершился,
            // и разрешаем следующий шаг.
            foreach (CameraCellViewModel stuck in _viewModel.Cells.Where(
                static cell => cell.IsArchiveMode && !cell.IsArchivePlaying
                    && cell.StatusLabel == "Подготовка соседнего кадра…"))
            {
                // Only tiles still showing the preparing text are reset, so committed tiles keep
                // their paused label.
                stuck.StatusLabel = "Архив: пауза";
            }
            // Released last and inside finally, so a failed or cancelled step never blocks later
            // steps.
            Interlocked.Exchange(ref _archiveFrameStepActive, 0);
        }
    }

    /// <summary>
    /// Asks a buffered recorder decoder for the picture next to the one it painted last and waits
    /// until RenderDecoderFrame paints it: by frame identity on a relative recorder clock, by a
    /// one-tick paused seek on a calendar clock. The frame comes back only when it lies beyond the
    /// anchor in the step direction. Nothing comes back when the decoder refuses the step, or
    /// when playback starts, the shared cursor moves, the tile's session changes or the slot gets
    /// another session before the paint. RequestGeneration is the decoder's generation when the
    /// step was asked.
    /// </summary>
    private async Task<(ArchiveFrameHistory.Entry? Frame, Guid RequestGeneration)> StepBufferedArchivePaintedFrameAsync(
        CameraCellViewModel cell, PlaybackSlot slot, DecoderSession session, DateTimeOffset anchor, int direction,
        int cellVersion, DateTimeOffset expectedMaster, CancellationToken cancellationToken)
    {
        var generation = session.Decoder.ArchiveGeneration;
        var stepped = session.Decoder.UsesRelativeRecorderArchiveClock
            ? session.LastPaintedArchiveIdentity is { } painted && session.Decoder.StepBufferedArchiveFrame(painted, direction)
            : session.Decoder.StepBufferedArchiveFrame(direction);
        if (!stepped) return (null, generation);
        // RenderDecoderFrame holds back new pictures of a paused tile that shows a frame, so the
        // flag is lowered to let exactly the stepped picture through.
        cell.ArchiveFrameReady = false;
        cell.StatusLabel = "Подготовка соседнего кадра…";
        while (!cell.ArchiveFrameReady)
        {
            await Task.Delay(40, cancellationToken);
            if (_archivePlaying || _archiveCursorUtc != expectedMaster || cell.ArchiveSessionVersion != cellVersion ||
                !ReferenceEquals(slot.Active, session)) return (null, generation);
        }
        return session.LastPresentedNavigationUtc is { } presented && (presented - anchor).Ticks * direction > 0
            ? (session.FrameHistory.Frames.FirstOrDefault(entry => entry.TimestampUtc == presented), generation)
            : (null, generation);
    }
}
