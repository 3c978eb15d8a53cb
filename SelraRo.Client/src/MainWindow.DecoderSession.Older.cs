/*
 * Adds lock-free accessors to a decoder session for its media positions, a playback-stall check
 * and the hand-off of the latest decoded frame. Fields are read and written through Interlocked,
 * and long.MinValue marks a position that is not yet known.
 */
using System;
using System.Threading;
using System.Windows;
using SelraRo.Client.Services;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    private sealed partial class DecoderSession
    {
        public TimeSpan? LastMediaPosition
        {
            get
            {
                var ticks = Interlocked.Read(ref _lastMediaPositionTicks);
                // The long.MinValue sentinel maps to null, meaning no position has been recorded
                // yet.
                return ticks == long.MinValue ? null : TimeSpan.FromTicks(ticks);
            }
        }

        public TimeSpan? LastPresentedMediaPosition
        {
            get
            {
                var ticks = Interlocked.Read(ref _lastPresentedMediaPositionTicks);
                return ticks == long.MinValue ? null : TimeSpan.FromTicks(ticks);
            }
        }

        public void MarkPresented(TimeSpan position) =>
            Interlocked.Exchange(ref _lastPresentedMediaPositionTicks, position.Ticks);

        public bool IsPlaybackProgressStale(TimeSpan activeTimeout)
        {
            var progressTicks = Interlocked.Read(ref _lastProgressUtcTicks);
            var frameTicks = Interlocked.Read(ref _lastFrameUtcTicks);
            // Uses the last progress time, falling back to the last frame time and then to the
            // session's creation time.
            var lastAdvanceTicks = progressTicks != 0 ? progressTicks :
                frameTicks != 0 ? frameTicks :
                _createdUtcTicks;
            // Until progress is first reported, a fixed 10 s grace period applies. Example: with
            // activeTimeout of 3 s and progress 4 s ago, the session is stale.
            var timeout = progressTicks == 0 ? TimeSpan.FromSeconds(10) : activeTimeout;
            return DateTime.UtcNow.Ticks - lastAdvanceTicks >= timeout.Ticks;
        }

        /// <summary>
        /// Swaps the slot to null, so each frame is returned to at most one caller.
        /// </summary>
        public DecodedVideoFrame? TakeLatestFrame() =>
            Interlocked.Exchange(ref _latestFrame, null);

        /// <summary>
        /// Disposes any frame still waiting that no caller has taken.
        /// </summary>
        public void ReleasePendingFrame() =>
            Interlocked.Exchange(ref _latestFrame, null)?.Dispose();
    }
}
