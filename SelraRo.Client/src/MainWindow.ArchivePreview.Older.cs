/*
 * Shows a thumbnail when the pointer hovers over a server-archive timeline, fetching a JPEG frame
 * over the connection and caching it per camera and per minute. Each timeline has at most one live
 * request in _archivePreviewRequests: a new hover cancels the previous one, a short delay absorbs
 * pointer movement, and decoding waits on _archivePreviewDecodeGate. Decoded frames go into a
 * bounded first-in, first-out cache, so hovers within the same minute reuse one image.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;

namespace SelraRo.Client;

public partial class MainWindow
{
    private async void ArchiveTimeline_PreviewRequested(
        object? sender,
        ArchivePreviewRequestedEventArgs e)
    {
        if (sender is not ArchiveTimelineControl timeline ||
            timeline.DataContext is not CameraCellViewModel cell ||
            !cell.IsServerArchiveMode || cell.Camera == null)
        {
            return;
        }

        // The earlier request for this timeline is cancelled first, so only the latest pointer
        // position can reach ShowPreview.
        CancelArchivePreviewRequest(timeline);
        var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _archivePreviewRequests[timeline] = requestLifetime;
        // Rounds down to a one-minute bucket (600,000,000 ticks), e.g. 12:34:56.7 and 12:34:05
        // both map to 12:34:00, so the shown frame can be up to a minute from the pointer.
        var windowTicks = e.AtUtc.UtcTicks -
            (e.AtUtc.UtcTicks % 600000000L);
        var cacheKey = (cell.Camera.Id, windowTicks);

        try
        {
            if (_archivePreviewCache.TryGetValue(cacheKey, out var cached))
            {
                timeline.ShowPreview(cached.Image, cached.TimestampUtc, e.AnchorX);
                return;
            }

            // If the pointer moves within 20 ms, the newer request cancels this token and the
            // delay throws.
            await Task.Delay(20, requestLifetime.Token);
            if (_archivePreviewCache.TryGetValue(cacheKey, out cached))
            {
                timeline.ShowPreview(cached.Image, cached.TimestampUtc, e.AnchorX);
                return;
            }

            await _archivePreviewDecodeGate.WaitAsync(requestLifetime.Token);
            try
            {
                // Checked again under the gate because another request for the same minute may
                // have cached it while this one waited.
                if (_archivePreviewCache.TryGetValue(cacheKey, out cached))
                {
                    timeline.ShowPreview(cached.Image, cached.TimestampUtc, e.AnchorX);
                    return;
                }

                var preview = await DecodeArchivePreviewAsync(
                    cell.Camera.Id, e.AtUtc, requestLifetime.Token);
                // A result that arrives after cancellation is neither cached nor shown.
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
            // A newer pointer position superseded this request.
        }
        catch
        {
            // Hide an unavailable preview so stale metadata cannot be mistaken for
            // the frame under the current pointer.
            if (!requestLifetime.IsCancellationRequested)
            {
                timeline.HidePreview();
            }
        }
        finally
        {
            // Removes the entry only if it still holds this request's source; a newer request may
            // already have replaced it.
            if (_archivePreviewRequests.TryGetValue(timeline, out var current) &&
                ReferenceEquals(current, requestLifetime))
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

    private void CancelArchivePreviewRequest(ArchiveTimelineControl timeline)
    {
        if (!_archivePreviewRequests.Remove(timeline, out var request))
        {
            return;
        }
        request.Cancel();
    }

    /// <summary>
    /// A null response becomes an InvalidDataException, which the caller turns into HidePreview;
    /// the returned timestamp is the frame's actual time, not the requested one.
    /// </summary>
    private async Task<ArchivePreviewCacheItem> DecodeArchivePreviewAsync(
        int cameraId,
        DateTimeOffset atUtc,
        CancellationToken cancellationToken)
    {
        var response = await _connection.GetArchivePreviewAsync(
            cameraId, atUtc, cancellationToken);
        if (response == null)
        {
            throw new InvalidDataException("Archive preview is unavailable.");
        }

        var (jpeg, actualUtc) = response.Value;
        using var memory = new MemoryStream(jpeg, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes fully inside EndInit, so the stream can be disposed on return; only a
        // 100-pixel-high copy is kept, and Freeze lets the cached image be reused.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelHeight = 100;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        return new ArchivePreviewCacheItem(image, actualUtc);
    }

    private void AddArchivePreviewToCache(
        (int CameraId, long WindowTicks) key,
        ArchivePreviewCacheItem preview)
    {
        // Skipping an existing key keeps each key in the queue once; eviction then drops the
        // earliest inserted entries until at most 256 remain, however recently they were shown.
        if (_archivePreviewCache.ContainsKey(key))
        {
            return;
        }
        _archivePreviewCache[key] = preview;
        _archivePreviewCacheOrder.Enqueue(key);
        while (_archivePreviewCache.Count > 256 &&
               _archivePreviewCacheOrder.TryDequeue(out var oldest))
        {
            _archivePreviewCache.Remove(oldest);
        }
    }
}
