/*
 * Saves one frame from a camera cell as a JPEG in the Pictures folder, shows the result in the
 * cell's status for a few seconds, then restores the earlier label. Live cells open a separate
 * decoder on the current-quality stream and keep its first frame. Archive cells reuse the painted
 * frame, or re-decode it from a buffered recorder session. The cell's camera, mode, archive
 * source, session version and decoder generation are recorded up front. The local
 * WorkspaceSlotStillBelongsTo compares them again before each status write, so a cell reassigned
 * during the awaits keeps its new label.
 */
using System.IO;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Buffers;
using System.Buffers.Binary;

using System.Net.Http;
using System.Net.WebSockets;
using System.Media;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using Shapes = System.Windows.Shapes;
using Keyboard = System.Windows.Input.Keyboard;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using ColorConverter = System.Windows.Media.ColorConverter;
using MediaTransform = System.Windows.Media.Transform;

namespace SelraRo.Client;

public partial class MainWindow
{
    private async void MediaSurface_SnapshotRequestedAsync(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Senders that are not cells with a camera are ignored. When the Add fails because a
        // request for this cell is already pending, the handler returns before the try, so the
        // finally block's Remove never runs for that click.
        if (sender is not FrameworkElement { DataContext: CameraCellViewModel cell } || cell.Camera is null || !_snapshotRequests.Add(cell))
            return;

        var cameraId = cell.Camera.Id;
        var originalStatus = cell.StatusLabel;
        cell.StatusLabel = "Подготовка стоп-кадра…";
        var cameraName = cell.Camera.Name;
        var requestedArchiveCursorUtc = cell.IsArchiveMode ? cell.ArchiveCursorUtc : (DateTimeOffset?)null;
        var clickedArchive = cell.IsArchiveMode;
        var clickedSource = cell.ArchiveSourceKey;
        // The session is only kept when the slot's playback session is current. When it is null,
        // the later ownership check skips the session comparison.
        var clickedArchiveSession = clickedArchive && _playbackSessions.TryGetValue(cell.Slot, out var playbackSlot) && IsCurrentPlaybackSlot(playbackSlot)
            ? playbackSlot.Active
            : null;
        var archiveSnapshotIdentity = clickedArchiveSession?.LastPaintedArchiveIdentity;
        // For buffered recorder archives, the file-name timestamp comes from the painted frame's
        // estimated source time, or the last presented source time. The cell cursor is not used.
        if (clickedArchiveSession?.Decoder.IsBufferedRecorderArchive == true)
            requestedArchiveCursorUtc = archiveSnapshotIdentity.HasValue ? archiveSnapshotIdentity.Value.EstimatedSourceUtc : clickedArchiveSession.LastPresentedSourceUtc;
        var clickedVersion = cell.ArchiveSessionVersion;
        // Guid.Empty is never compared, because WorkspaceSlotStillBelongsTo returns before the
        // generation test when no session was kept.
        var clickedGeneration = clickedArchiveSession?.Decoder.ArchiveGeneration ?? Guid.Empty;
        try
        {
            BitmapSource image;
            if (clickedArchive)
            {
                if (!cell.CanTakeSnapshot || !cell.ArchiveFrameReady || cell.Frame is null)
                    throw new InvalidOperationException("Сначала дождитесь архивного кадра.");

                if (clickedArchiveSession?.Decoder.IsBufferedRecorderArchive == true)
                {
                    if (!archiveSnapshotIdentity.HasValue)
                        throw new InvalidOperationException("Сначала дождитесь отрисованного архивного кадра.");

                    // Linked to the window lifetime, so closing the window also cancels. Both
                    // cancellation and the 10-second cap end in the OperationCanceledException
                    // handler.
                    using var capture = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    capture.CancelAfter(TimeSpan.FromSeconds(10));
                    using var decodedFrame = await clickedArchiveSession.Decoder.CaptureBufferedArchiveFrameAsync(archiveSnapshotIdentity.Value, capture.Token);
                    image = BitmapSource.Create(decodedFrame.Width, decodedFrame.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, decodedFrame.Pixels, decodedFrame.Stride);
                    // Freezing makes the bitmap read-only and usable from any thread.
                    image.Freeze();
                }
                else
                {
                    image = SnapshotArchiveFrame(cell.Frame);
                }

            }
            else
            {
                using var capture = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                capture.CancelAfter(TimeSpan.FromSeconds(15));
                // Asynchronous continuations keep the awaiting handler from resuming inside
                // TrySetResult on the decoder's callback thread.
                var completion = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
                // This decoder lives only for this else block and is disposed once a frame is
                // taken or the wait fails. Audio is off until enabled, and so it stays.
                await using var decoder = new LibAvVideoDecoder(
                    cameraId,
                    cell.Quality,
                    _connection.BuildMediaUri(cameraId, cell.Quality));
                decoder.FrameReady += frame =>
                {
                    var bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, frame.Pixels, frame.Stride);
                    bitmap.Freeze();
                    // Only the first frame completes the task. Later frames are built and then
                    // dropped by TrySetResult.
                    completion.TrySetResult(bitmap);
                };
                // Throws OperationCanceledException after 15 seconds or when the window lifetime
                // ends.
                image = await completion.Task.WaitAsync(capture.Token);
            }

            var picturesFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            if (string.IsNullOrWhiteSpace(picturesFolder)) picturesFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            Directory.CreateDirectory(picturesFolder);
            // Each invalid file-name character becomes '_', so "Gate 1/2" becomes "Gate 1_2".
            var safeName = string.Concat(cameraName.Select(character => System.IO.Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)).Trim();
            if (string.IsNullOrWhiteSpace(safeName)) safeName = $"Камера_{cameraId}";
            if (safeName.Length > 100) safeName = safeName[..100];
            // Archive names hold the frame's local time plus a wall-clock HHmmssfff suffix. Two
            // saves of the same frame therefore get different names.
            var fileName = requestedArchiveCursorUtc is { } archiveSnapshotUtc
                ? $"{safeName}_{archiveSnapshotUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss-fff}_archive_{DateTime.Now:HHmmssfff}.jpg"
                : $"{safeName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.jpg";
            var filePath = System.IO.Path.Combine(picturesFolder, fileName);
            var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            // CreateNew throws when the file already exists, which lands in the generic handler
            // rather than overwriting the file.
            await using (var stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                encoder.Save(stream);
            ShowSnapshotToast(filePath, image.PixelWidth, image.PixelHeight);
            if (WorkspaceSlotStillBelongsTo()) cell.StatusLabel = $"Стоп-кадр сохранён: {fileName}";
            // Keeps the message visible before the finally block restores the original label.
            await Task.Delay(2500);
        }
        catch (OperationCanceledException)
        {
            if (WorkspaceSlotStillBelongsTo()) cell.StatusLabel = "Получение стоп-кадра отменено или истёк тайм-аут";
            await Task.Delay(2000);
        }
        catch (InvalidOperationException exception)
        {
            // Messages thrown above, such as the wait-for-frame ones, are shown to the operator as
            // they are.
            if (WorkspaceSlotStillBelongsTo()) cell.StatusLabel = exception.Message;
            await Task.Delay(2500);
        }
        catch
        {
            if (WorkspaceSlotStillBelongsTo()) cell.StatusLabel = "Не удалось сохранить стоп-кадр";
            await Task.Delay(2000);
        }
        finally
        {
            _snapshotRequests.Remove(cell);
            if (WorkspaceSlotStillBelongsTo()) cell.StatusLabel = originalStatus;
        }

        bool WorkspaceSlotStillBelongsTo()
        {
            // A different camera or a change between live and archive mode means the cell now
            // belongs to something else.
            if (cell.Camera?.Id != cameraId || cell.IsArchiveMode != clickedArchive)
                return false;
            if (!clickedArchive)
                return true;
            if (!Equals(cell.ArchiveSourceKey, clickedSource) || cell.ArchiveSessionVersion != clickedVersion)
                return false;
            // When no session was kept, a matching source and version are enough.
            if (clickedArchiveSession is null)
                return true;
            return _playbackSessions.TryGetValue(cell.Slot, out var currentSlot)
                && IsCurrentPlaybackSlot(currentSlot)
                && ReferenceEquals(currentSlot.Active, clickedArchiveSession)
                && currentSlot.Active.Decoder.ArchiveGeneration == clickedGeneration;
        }
    }

    /// <summary>
    /// Slides the notice in with the saved file's size and path. It closes by itself after six
    /// seconds; a newer snapshot replaces it and starts the six seconds again.
    /// </summary>
    private void ShowSnapshotToast(string path, int width, int height)
    {
        _snapshotToastPath = path;
        SnapshotToastTitle.Text = $"Стоп-кадр сохранён · {width}×{height}";
        SnapshotToastPath.Text = path;
        SnapshotToast.Visibility = Visibility.Visible;
        SnapshotToastOffset.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase() });
        if (_snapshotToastTimer is null)
        {
            _snapshotToastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _snapshotToastTimer.Tick += (_, _) => HideSnapshotToast();
        }
        _snapshotToastTimer.Stop();
        _snapshotToastTimer.Start();
    }

    private void HideSnapshotToast()
    {
        _snapshotToastTimer?.Stop();
        SnapshotToast.Visibility = Visibility.Collapsed;
    }

    private void SnapshotToastClose_Click(object sender, RoutedEventArgs e) => HideSnapshotToast();

    /// <summary>
    /// Opens the folder in Explorer with the saved file selected.
    /// </summary>
    private void SnapshotToastFolder_Click(object sender, RoutedEventArgs e)
    {
        HideSnapshotToast();
        if (_snapshotToastPath is not { } path) return;
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); }
        catch (Exception error) { _viewModel.FooterStatus = "Не удалось открыть папку: " + error.Message; }
    }
}
