/*
 * Decodes a recording from its start to find the frame just after or just before a cursor time.
 * Frame positions are offset from startUtc. A forward search completes at the first frame more
 * than 1000 ticks (0.1 ms) past the cursor. A backward search remembers each earlier frame and
 * completes with the last one once a frame reaches the cursor. The decoder's events complete a
 * TaskCompletionSource, and the decoder is disposed when the method returns.
 */
using System.Windows.Media.Imaging;
using SelraRo.Contracts;

namespace SelraRo.Client.Services;

public static class ArchiveFrameProbe
{
    public static async Task<ArchiveFrameHistory.Entry?> FindAsync(int cameraId, Uri uri, DateTimeOffset startUtc, DateTimeOffset cursorUtc, int direction, CancellationToken token)
    {
        // Continuations run asynchronously, so the awaiting caller does not resume inside the
        // decoder's event handler.
        var completion = new TaskCompletionSource<ArchiveFrameHistory.Entry?>(TaskCreationOptions.RunContinuationsAsynchronously);
        ArchiveFrameHistory.Entry? previous = null;
        await using var decoder = new LibAvVideoDecoder(cameraId, StreamQuality.Sub, uri);
        decoder.FrameReady += frame =>
        {
            try
            {
                // Frames arriving after a result, or without a position, are skipped; the finally
                // block still disposes them.
                if (completion.Task.IsCompleted || frame.Position is not { } position)
                {
                    return;
                }

                var timestamp = startUtc + position;
                // A frame within 1000 ticks of the cursor counts as the cursor frame itself.
                // Example: with the cursor at 12.0000 s, a frame at 11.99995 s ends a backward
                // search and returns the frame before it.
                if (direction < 0 && timestamp >= cursorUtc.AddTicks(-1000))
                {
                    completion.TrySetResult(previous);
                    return;
                }
                if (direction > 0 && timestamp <= cursorUtc.AddTicks(1000))
                {
                    return;
                }

                var image = BitmapSource.Create(frame.Width, frame.Height, 96d, 96d, System.Windows.Media.PixelFormats.Bgra32, null, frame.Pixels, frame.Stride);
                image.Freeze();
                var entry = new ArchiveFrameHistory.Entry(timestamp, image, frame.SourceTimestamp);
                if (direction > 0)
                {
                    completion.TrySetResult(entry);
                }
                else
                {
                    previous = entry;
                }
            }
            catch (Exception error)
            {
                completion.TrySetException(error);
            }
            finally
            {
                frame.Dispose();
            }
        };
        // At end of stream, a backward search returns the last earlier frame, or null if none was
        // seen; a forward search returns null.
        decoder.PlaybackEnded += () => completion.TrySetResult(direction < 0 ? previous : null);
        decoder.PlaybackFailed += error => completion.TrySetException(error);
        // Cancellation ends the wait, and await using then disposes the decoder.
        return await completion.Task.WaitAsync(token);
    }
}
