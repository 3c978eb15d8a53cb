/*
 * Per-slot playback bookkeeping for the main window. PlaybackSlot ties a grid slot and its camera
 * cell to its live subscriptions, its decoder sessions (active, pending, archive prefetch and
 * handover) and its archive range, speed and retry state. DecoderSession keeps each decoder's
 * newest frame and the times of its last frame, packet and media-position change, using
 * Interlocked so decoder threads and the UI can read them without locks. The stall checks compare
 * those times against timeouts, and each allows a fixed 10-second grace until the event it
 * measures has happened once.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Immutable snapshot of the state fields that together determine a saved
    /// workspace profile.
    /// </summary>
    private sealed record LayoutSnapshot(
        int Rows,
        int Columns,
        string LayoutMode,
        IReadOnlyList<int?> CameraIds,
        int SelectedSlot,
        bool KeepConnectionsOpen);

    /// <summary>
    /// Groups an archive day with the UTC range it covers.
    /// </summary>
    private readonly record struct ArchiveDayRange(
        DateOnly Day,
        DateTimeOffset StartUtc,
        DateTimeOffset EndUtc);

    /// <summary>
    /// Can hold up to three decoder sessions and two live subscriptions at once. Any of these
    /// fields may point at the same instance, so code that enumerates them should go through
    /// AllSessions or AllLiveSubscriptions.
    /// </summary>
    private sealed class PlaybackSlot(
        int slot,
        int cameraId,
        CameraCellViewModel cell,
        bool isArchive,
        int archiveSessionVersion,
        DateTimeOffset archiveStartUtc,
        DateTimeOffset archiveEndUtc,
        double archiveSpeed,
        int archiveDirection)
    {
        public int Slot { get; set; } = slot;
        public int CameraId { get; } = cameraId;
        public CameraCellViewModel Cell { get; set; } = cell;
        public bool IsArchive { get; } = isArchive;
        /// <summary>
        /// Copied from the cell once, at construction, so assigning a different Cell later leaves
        /// this key unchanged.
        /// </summary>
        public string ArchiveSourceKey { get; } = cell.ArchiveSourceKey;
        public int ArchiveSessionVersion { get; set; } = archiveSessionVersion;
        public bool ForceArchiveTransportRebuild { get; set; }
        public bool ArchiveSuspendedForVisibility { get; set; }
        public Task ArchiveRetirement { get; set; }
        public RecorderArchiveCoverage? ArchiveCoverage { get; set; }
        public DateTimeOffset ArchiveStartUtc { get; set; } = archiveStartUtc;
        public DateTimeOffset ArchiveEndUtc { get; set; } = archiveEndUtc;
        public double ArchiveSpeed { get; set; } = archiveSpeed;
        public int ArchiveDirection { get; set; } = archiveDirection;
        public LiveStreamSubscription? LiveActive { get; set; }
        public LiveStreamSubscription? LivePending { get; set; }
        public string? LiveQualityFailure { get; set; }
        public DecoderSession? Active { get; set; }
        public DecoderSession? Pending { get; set; }
        public ArchivePrefetch? ArchivePrefetch { get; set; }
        public ArchiveTransportHandover? ArchiveHandover { get; set; }
        public DateTimeOffset NextArchivePrefetchAttemptUtc { get; set; }
        public (string SourceKey, int SessionVersion, long StartEpochMilliseconds, long EndEpochMilliseconds)? ArchiveOpenFailureRange { get; set; }
        public int ArchiveOpenFailures { get; set; }

        /// <summary>
        /// Yields each distinct session once, even when Active, Pending and the prefetch session
        /// are the same object. For example, if Pending is the same object as Active, only Active
        /// comes back. The fields are read lazily as enumeration proceeds, not when the method is
        /// called.
        /// </summary>
        public IEnumerable<DecoderSession> AllSessions()
        {
            if (Active is not null) yield return Active;
            if (Pending is not null && !ReferenceEquals(Pending, Active)) yield return Pending;
            var prefetch = ArchivePrefetch?.Session;
            if (prefetch is not null && !ReferenceEquals(prefetch, Active) && !ReferenceEquals(prefetch, Pending))
                yield return prefetch;
        }

        /// <summary>
        /// Same de-duplication as AllSessions: a pending subscription that is the active one is
        /// yielded once.
        /// </summary>
        public IEnumerable<LiveStreamSubscription> AllLiveSubscriptions()
        {
            if (LiveActive is not null) yield return LiveActive;
            if (LivePending is not null && !ReferenceEquals(LivePending, LiveActive)) yield return LivePending;
        }
    }

    /// <summary>
    /// The range is fixed when the object is created, while Session may stay null until something
    /// assigns it.
    /// </summary>
    private sealed class ArchivePrefetch(DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        public DateTimeOffset StartUtc { get; } = startUtc;
        public DateTimeOffset EndUtc { get; } = endUtc;
        public DecoderSession? Session { get; set; }
    }

    private sealed class ArchiveTransportHandover(
        DateTimeOffset startUtc,
        DateTimeOffset endUtc,
        double speed,
        int direction)
    {
        public DateTimeOffset StartUtc { get; } = startUtc;
        public DateTimeOffset EndUtc { get; } = endUtc;
        public double Speed { get; } = speed;
        public int Direction { get; } = direction;
        /// <summary>
        /// Records the moment this handover object was constructed, not when its session was
        /// opened.
        /// </summary>
        public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;
        public DecoderSession? Session { get; set; }
    }

    /// <summary>
    /// Tracks one decoder's output. Frames arrive through SetLatestFrame and packets through
    /// MarkPacketReceived, usually off the UI thread. The UI takes frames with TakeLatestFrame and
    /// records what it painted with MarkPresented.
    /// </summary>
    private sealed class DecoderSession
    {
        /// <summary>
        /// Holds at most one undelivered frame, owned by this session until TakeLatestFrame hands
        /// it over. A frame that is replaced or released is disposed.
        /// </summary>
        private DecodedVideoFrame? _latestFrame;
        private readonly long _createdUtcTicks;
        /// <summary>
        /// Zero means no frame has arrived yet. HasDecodedFrame and the stale checks rely on that
        /// meaning.
        /// </summary>
        private long _lastFrameUtcTicks;
        private long _lastPacketUtcTicks;
        private long _lastProgressUtcTicks;
        // long.MinValue on the media position fields marks "never set", since zero
        // is a valid position.
        private long _lastMediaPositionTicks;
        private long _lastPresentedMediaPositionTicks;
        private long _lastPresentedSourceUtcTicks;
        private long _lastPresentedNavigationUtcTicks;
        private long _lastArchiveDiagnosticAt;
        /// <summary>
        /// A 0/1 flag. Nothing in this class sets it back to 0, so TryStartRecovery returns true at
        /// most once per session.
        /// </summary>
        private int _recoveryStarted;

        public DecoderSession(LibAvVideoDecoder decoder, StreamQuality quality)
        {
            _createdUtcTicks = DateTime.UtcNow.Ticks;
            _lastMediaPositionTicks = long.MinValue;
            _lastPresentedMediaPositionTicks = long.MinValue;
            _lastPresentedSourceUtcTicks = long.MinValue;
            _lastPresentedNavigationUtcTicks = long.MinValue;
            Decoder = decoder;
            Quality = quality;
            Telemetry = VideoTelemetry.Empty;
            FrameHistory = new ArchiveFrameHistory();
            BufferedArchiveFailSafe = new BufferedRecorderArchiveFailSafe();
        }

        public LibAvVideoDecoder Decoder { get; }
        public int BufferedArchiveProtocolVersion { get; init; }
        public StreamQuality Quality { get; }
        public System.Windows.Media.Imaging.WriteableBitmap? Bitmap { get; set; }
        public VideoTelemetry Telemetry { get; set; }
        public RecorderArchiveFrameIdentity? LastPaintedArchiveIdentity { get; private set; }
        public ArchiveFrameHistory FrameHistory { get; }
        public BufferedRecorderArchiveFailSafe BufferedArchiveFailSafe { get; }
        public bool HasDecodedFrame => Interlocked.Read(ref _lastFrameUtcTicks) != 0;

        /// <summary>
        /// Rate limits diagnostics to one every two seconds. With a last record at time t, a call
        /// at t+1.5 s returns false and one at t+2.1 s returns true and stores the new time. The
        /// compare-exchange means that when threads race, only one of them wins the slot.
        /// </summary>
        public bool TryRecordArchiveDiagnostic()
        {
            var now = Stopwatch.GetTimestamp();
            var last = Interlocked.Read(ref _lastArchiveDiagnosticAt);
            return (last == 0 || Stopwatch.GetElapsedTime(last, now) >= TimeSpan.FromSeconds(2))
                && Interlocked.CompareExchange(ref _lastArchiveDiagnosticAt, now, last) == last;
        }

        public void MarkPacketReceived()
        {
            // Interlocked keeps the 64-bit write atomic even on 32-bit processes, matching the
            // Interlocked.Read calls in the stale checks.
            Interlocked.Exchange(ref _lastPacketUtcTicks, DateTime.UtcNow.Ticks);
        }

        public void SetLatestFrame(DecodedVideoFrame frame)
        {
            var nowTicks = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref _lastFrameUtcTicks, nowTicks);
            // Frames without a position update the frame time but never count as progress.
            if (frame.Position is { } position)
            {
                var ticks = position.Ticks;
                var previousTicks = Interlocked.Exchange(ref _lastMediaPositionTicks, ticks);
                // Progress needs a move of at least 1 ms (10,000 ticks) in either direction, so
                // reverse playback counts too. Going from 5.0000 s to 5.0004 s is not progress, so
                // repeated frames at a frozen position still let IsPlaybackProgressStale fire.
                if (previousTicks == long.MinValue || Math.Abs(ticks - previousTicks) >= TimeSpan.TicksPerMillisecond)
                {
                    Interlocked.Exchange(ref _lastProgressUtcTicks, nowTicks);
                }
            }
            // Disposes the frame that was displaced if the UI never took it.
            Interlocked.Exchange(ref _latestFrame, frame)?.Dispose();
        }

        /// <summary>
        /// Before any frame arrives, this measures from construction with 10 seconds. After that it
        /// measures from the last frame with activeTimeout. For example, with a 3 s timeout and the
        /// last frame 4 s ago, it returns true.
        /// </summary>
        public bool IsFrameStale(TimeSpan activeTimeout)
        {
            var lastFrameUtcTicks = Interlocked.Read(ref _lastFrameUtcTicks);
            var start = lastFrameUtcTicks == 0 ? _createdUtcTicks : lastFrameUtcTicks;
            var timeout = lastFrameUtcTicks == 0 ? TimeSpan.FromSeconds(10) : activeTimeout;
            return DateTime.UtcNow.Ticks - start >= timeout.Ticks;
        }

        /// <summary>
        /// Same logic as IsFrameStale, applied to packet arrival.
        /// </summary>
        public bool IsPacketStale(TimeSpan activeTimeout)
        {
            var lastPacketUtcTicks = Interlocked.Read(ref _lastPacketUtcTicks);
            var start = lastPacketUtcTicks == 0 ? _createdUtcTicks : lastPacketUtcTicks;
            var timeout = lastPacketUtcTicks == 0 ? TimeSpan.FromSeconds(10) : activeTimeout;
            return DateTime.UtcNow.Ticks - start >= timeout.Ticks;
        }

        /// <summary>
        /// Only the first caller gets true, even under concurrent calls.
        /// </summary>
        public bool TryStartRecovery()
        {
            return Interlocked.CompareExchange(ref _recoveryStarted, 1, 0) == 0;
        }

        public TimeSpan? LastMediaPosition
        {
            get
            {
                var ticks = Interlocked.Read(ref _lastMediaPositionTicks);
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

        public DateTimeOffset? LastPresentedSourceUtc
        {
            get
            {
                var ticks = Interlocked.Read(ref _lastPresentedSourceUtcTicks);
                return ticks == long.MinValue ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Returns the last presented navigation time, falling back to the last
        /// presented source time when none was recorded.
        /// </summary>
        public DateTimeOffset? LastPresentedNavigationUtc
        {
            get
            {
                var ticks = Interlocked.Read(ref _lastPresentedNavigationUtcTicks);
                return ticks == long.MinValue ? LastPresentedSourceUtc : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        /// <summary>
        /// The navigation time falls back to sourceUtc, and when both are null both fields are
        /// cleared to the unset marker. The identity is a plain write, not an Interlocked one.
        /// </summary>
        public void MarkPresented(TimeSpan position, DateTimeOffset? sourceUtc = null, RecorderArchiveFrameIdentity? identity = null, DateTimeOffset? navigationUtc = null)
        {
            Interlocked.Exchange(ref _lastPresentedMediaPositionTicks, position.Ticks);
            Interlocked.Exchange(ref _lastPresentedSourceUtcTicks, sourceUtc?.UtcTicks ?? long.MinValue);
            Interlocked.Exchange(ref _lastPresentedNavigationUtcTicks, (navigationUtc ?? sourceUtc)?.UtcTicks ?? long.MinValue);
            LastPaintedArchiveIdentity = identity;
        }

        /// <summary>
        /// Clears only the presentation side and the frame history. The decode-side frame, packet
        /// and progress times are left alone, so stall detection continues across a reset.
        /// </summary>
        public void ResetArchivePresentation()
        {
            ReleasePendingFrame();
            Interlocked.Exchange(ref _lastPresentedMediaPositionTicks, long.MinValue);
            Interlocked.Exchange(ref _lastPresentedSourceUtcTicks, long.MinValue);
            Interlocked.Exchange(ref _lastPresentedNavigationUtcTicks, long.MinValue);
            LastPaintedArchiveIdentity = null;
            FrameHistory.Clear();
        }

        public bool IsPlaybackProgressStale(TimeSpan activeTimeout)
        {
            var lastProgressUtcTicks = Interlocked.Read(ref _lastProgressUtcTicks);
            var lastFrameUtcTicks = Interlocked.Read(ref _lastFrameUtcTicks);
            // Falls back from last progress to last frame to construction time. The 10-second
            // grace applies until progress has happened once, whatever activeTimeout is.
            var start = lastProgressUtcTicks != 0 ? lastProgressUtcTicks : lastFrameUtcTicks != 0 ? lastFrameUtcTicks : _createdUtcTicks;
            var timeout = lastProgressUtcTicks == 0 ? TimeSpan.FromSeconds(10) : activeTimeout;
            return DateTime.UtcNow.Ticks - start >= timeout.Ticks;
        }

        /// <summary>
        /// After progress has started, recovery is due when progress has stalled 3 s and packets
        /// have stalled 2 s, or once progress has stalled 8 s regardless of packets. For example,
        /// progress stalled 4 s with packets still arriving gives false until 8 s. Before any
        /// progress, every check uses the 10-second grace instead.
        /// </summary>
        public bool IsArchivePlaybackRecoveryDue()
        {
            return IsPlaybackProgressStale(TimeSpan.FromSeconds(3))
                && (IsPacketStale(TimeSpan.FromSeconds(2))
                    || IsPlaybackProgressStale(TimeSpan.FromSeconds(8)));
        }

        /// <summary>
        /// Hands the frame and its disposal to the caller. Later calls return null until
        /// SetLatestFrame stores a new frame.
        /// </summary>
        public DecodedVideoFrame? TakeLatestFrame() => Interlocked.Exchange(ref _latestFrame, null);
        /// <summary>
        /// Drops any untaken frame, disposing it, without giving it to a caller.
        /// </summary>
        public void ReleasePendingFrame() => Interlocked.Exchange(ref _latestFrame, null)?.Dispose();
    }
}
