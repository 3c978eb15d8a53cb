using System.Collections.Concurrent;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Client.ViewModels;
using SelraRo.Contracts;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using ErrorDialog = SelraRo.Client.ErrorDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace SelraRo.Client;

public partial class MainWindow : Window
{
    private static readonly TimeSpan DeviceUtcOffset = TimeSpan.FromHours(5);
    private void MarkCellsMediaRouteFailed()
    {
        foreach (var cell in _viewModel.Cells.Where(cell => cell.Camera is not null))
            cell.StatusLabel = "Не удалось перестроить медиамаршрут";
    }

    private bool HasArchiveDepthAtCursor(CameraCellViewModel cell) => cell.HasRecordAt(_archiveCursorUtc);

    private sealed record ArchivePreviewCacheItem(BitmapSource Image, DateTimeOffset TimestampUtc);

    private sealed record LayoutSnapshot(
        int Rows,
        int Columns,
        string LayoutMode,
        IReadOnlyList<int?> CameraIds,
        int SelectedSlot,
        bool KeepConnectionsOpen);

    private readonly record struct ArchiveDayRange(DateOnly Day, DateTimeOffset StartUtc, DateTimeOffset EndUtc);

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
        public int ArchiveSessionVersion { get; } = archiveSessionVersion;
        public DateTimeOffset ArchiveStartUtc { get; set; } = archiveStartUtc;
        public DateTimeOffset ArchiveEndUtc { get; set; } = archiveEndUtc;
        public double ArchiveSpeed { get; set; } = archiveSpeed;
        public int ArchiveDirection { get; set; } = archiveDirection;
        public LiveStreamSubscription? LiveActive { get; set; }
        public LiveStreamSubscription? LivePending { get; set; }
        public DecoderSession? Active { get; set; }
        public DecoderSession? Pending { get; set; }
        public ArchivePrefetch? ArchivePrefetch { get; set; }
        public ArchiveTransportHandover? ArchiveHandover { get; set; }
        public DateTimeOffset NextArchivePrefetchAttemptUtc { get; set; }
        public (string Token, int CameraId, long StartEpochMs, long EndEpochMs)? ArchiveOpenFailureRange { get; set; }
        public int ArchiveOpenFailures { get; set; }

        public IEnumerable<DecoderSession> AllSessions()
        {
            if (Active is not null) yield return Active;
            if (Pending is not null && !ReferenceEquals(Pending, Active)) yield return Pending;
            var prefetch = ArchivePrefetch?.Session;
            if (prefetch is not null && !ReferenceEquals(prefetch, Active) && !ReferenceEquals(prefetch, Pending)) yield return prefetch;
        }

        public IEnumerable<LiveStreamSubscription> AllLiveSubscriptions()
        {
            if (LiveActive is not null) yield return LiveActive;
            if (LivePending is not null && !ReferenceEquals(LivePending, LiveActive)) yield return LivePending;
        }
    }

    private sealed class ArchivePrefetch(DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        public DateTimeOffset StartUtc { get; } = startUtc;
        public DateTimeOffset EndUtc { get; } = endUtc;
        public DecoderSession? Session { get; set; }
    }

    private sealed class ArchiveTransportHandover(DateTimeOffset startUtc, DateTimeOffset endUtc, double speed, int direction)
    {
        public DateTimeOffset StartUtc { get; } = startUtc;
        public DateTimeOffset EndUtc { get; } = endUtc;
        public double Speed { get; } = speed;
        public int Direction { get; } = direction;
        public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;
        public DecoderSession? Session { get; set; }
    }

    private sealed partial class DecoderSession(LibAvVideoDecoder decoder, StreamQuality quality)
    {
        private DecodedVideoFrame? _latestFrame;
        private readonly long _createdUtcTicks = DateTime.UtcNow.Ticks;
        private long _lastFrameUtcTicks;
        private long _lastPacketUtcTicks;
        private long _lastProgressUtcTicks;
        private long _lastMediaPositionTicks = long.MinValue;
        private long _lastPresentedMediaPositionTicks = long.MinValue;
        private int _recoveryStarted;
        public LibAvVideoDecoder Decoder { get; } = decoder;
        public StreamQuality Quality { get; } = quality;
        public WriteableBitmap? Bitmap { get; set; }
        public VideoTelemetry Telemetry { get; set; } = VideoTelemetry.Empty;
        public bool HasDecodedFrame => Interlocked.Read(in _lastFrameUtcTicks) != 0;
        public void MarkPacketReceived() => Interlocked.Exchange(ref _lastPacketUtcTicks, DateTime.UtcNow.Ticks);
        public void SetLatestFrame(DecodedVideoFrame frame)
        {
            var now = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref _lastFrameUtcTicks, now);
            if (frame.Position is { } position)
            {
                var ticks = position.Ticks;
                var previous = Interlocked.Exchange(ref _lastMediaPositionTicks, ticks);
                if (previous == long.MinValue || Math.Abs(ticks - previous) >= TimeSpan.TicksPerMillisecond)
                    Interlocked.Exchange(ref _lastProgressUtcTicks, now);
            }
            Interlocked.Exchange(ref _latestFrame, frame)?.Dispose();
        }
        public bool IsFrameStale(TimeSpan activeTimeout)
        {
            var last = Interlocked.Read(in _lastFrameUtcTicks);
            var reference = last == 0 ? _createdUtcTicks : last;
            var timeout = last == 0 ? TimeSpan.FromSeconds(10) : activeTimeout;
            return DateTime.UtcNow.Ticks - reference >= timeout.Ticks;
        }
        public bool IsPacketStale(TimeSpan activeTimeout)
        {
            var last = Interlocked.Read(in _lastPacketUtcTicks);
            var reference = last == 0 ? _createdUtcTicks : last;
            var timeout = last == 0 ? TimeSpan.FromSeconds(10) : activeTimeout;
            return DateTime.UtcNow.Ticks - reference >= timeout.Ticks;
        }
        public bool TryStartRecovery() => Interlocked.CompareExchange(ref _recoveryStarted, 1, 0) == 0;
    }
}
