/*
 * View-model state for one cell of a camera wall, bound by WPF through the change notifications of
 * ObservableObject. It holds the live view (frame, audio, stream quality, digital zoom, motion and
 * recording flags), flags that switch on or off as the cell's pixel size changes, and the state
 * for browsing the archive (source, segments, events, calendar caches, cursor and playback).
 * Setters call Set and then Raise for each computed property that depends on the changed value, so
 * bindings refresh without further work. Assigning a camera with a different Id cancels in-flight
 * archive work and resets almost all per-camera state in one pass. Archive loads are tracked
 * through leases tied to a generation counter, so a reset makes stale completions harmless.
 */
using SelraRo.Contracts;
using System.Windows.Media;
using WpfBitmap = System.Windows.Media.Imaging.BitmapSource;

namespace SelraRo.Client.Models;

/// <summary>
/// Only the cancellation source for archive loads is read and swapped under a lock. All other
/// members are plain fields and collections with no locking.
/// </summary>
public sealed class CameraCellViewModel : ObservableObject
{
    /// <summary>
    /// Zero-based. CameraName shows Slot + 1 when the cell is empty, so slot 0 is labelled with 1.
    /// </summary>
    public int Slot { get; init; }
    private CameraItemViewModel? _camera;
    public CameraItemViewModel? Camera
    {
        get => _camera;
        set
        {
            // Worked out before Set, because Set overwrites _camera. Null to null and two
            // instances with the same Id both count as the same identity. A new instance of the
            // same camera therefore keeps its live and archive state and only gets the
            // configuration refresh below.
            var cameraIdentityChanged = _camera?.Id != value?.Id;
            if (!Set(ref _camera, value, nameof(Camera))) return;
            if (cameraIdentityChanged)
            {
                // The previous token source is cancelled first, so loads started for the old
                // camera see cancellation before their bookkeeping is cleared below.
                RenewArchiveLoadLifetime();
                // Backing fields are written directly so that no setter side effects fire halfway
                // through the reset. All notifications are raised together afterwards. Clearing
                // Frame this way skips the Frame setter's own reset of IsPreviewFrame, so that
                // flag is cleared explicitly on the next line.
                _frame = null;
                _isPlaying = false;
                _isPreviewFrame = false;
                _isConnectionLost = false;
                _isAudioEnabled = false;
                // 12 dB is the same default the field starts with.
                _audioGainDb = 12;
                _audioLevel = 0;
                Raise(nameof(AudioGainDb));
                Raise(nameof(AudioGainLabel));
                Raise(nameof(AudioLevel));
                _manualQualityOverride = null;
                _requestedQuality = StreamQuality.Sub;
                _isQualityTransitioning = false;
                _telemetryLabel = string.Empty;
                _hasMotionState = false;
                _isMotionActive = false;
                _isManualRecording = false;
                _isServerRecording = false;
                _isManualRecordingPending = false;
                // Cursor, archive playback and speed, watermark identity, Quality, StatusLabel,
                // ArchiveSessionVersion and ArchivePlaybackFailed are not touched by this reset.
                _recordingReason = "none";
                _digitalZoomLevel = 1;
                _digitalPanX = 0;
                _digitalPanY = 0;
                _isArchiveMode = false;
                _archiveSourceKey = "server_archive";
                // Raising the generation makes EndArchiveLoad ignore every lease issued for the
                // previous camera.
                _archiveLoadGeneration++;
                _activeArchiveLoads.Clear();
                _archiveLoadingRanges = Array.Empty<ArchiveLoadingRange>();
                _isArchiveLoading = false;
                _isArchiveMediaLoading = false;
                _isArchiveCalendarLoading = false;
                _archiveLoadingFromUtc = DateTimeOffset.UtcNow;
                _archiveLoadingToUtc = DateTimeOffset.UtcNow;
                _archiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
                _archiveEvents = Array.Empty<ArchiveEventDescriptor>();
                // These public collections raise no notifications of their own. The
                // ArchiveCalendarRevision increment just below is the only change signal their
                // consumers receive.
                LoadedArchiveDays.Clear();
                LoadedArchiveEventDays.Clear();
                LoadingArchiveEventDays.Clear();
                ArchiveLoadedThroughUtc.Clear();
                LoadedArchiveRanges.Clear();
                EmptyArchiveRangeRetries.Clear();
                ArchiveRecordedDays.Clear();
                LoadedArchiveMonths.Clear();
                LoadedArchiveCalendarDays.Clear();
                _archiveCalendarRevision++;
                Raise(nameof(Frame));
                Raise(nameof(HasFrame));
                Raise(nameof(IsPlaying));
                Raise(nameof(IsPreviewFrame));
                Raise(nameof(IsConnectionLost));
                Raise(nameof(ShowConnectionLost));
                Raise(nameof(IsAudioEnabled));
                Raise(nameof(ManualQualityOverride));
                Raise(nameof(RequestedQuality));
                Raise(nameof(IsQualityTransitioning));
                Raise(nameof(TelemetryLabel));
                Raise(nameof(HasTelemetry));
                Raise(nameof(HasMotionState));
                Raise(nameof(IsMotionActive));
                Raise(nameof(MotionLabel));
                Raise(nameof(IsManualRecording));
                Raise(nameof(IsServerRecording));
                Raise(nameof(IsManualRecordingPending));
                Raise(nameof(RecordingReason));
                Raise(nameof(DigitalZoomLevel));
                Raise(nameof(DigitalZoomScale));
                Raise(nameof(DigitalZoomLabel));
                Raise(nameof(IsDigitalZoomed));
                Raise(nameof(DigitalPanX));
                Raise(nameof(DigitalPanY));
                Raise(nameof(IsArchiveMode));
                Raise(nameof(ArchiveSourceKey));
                Raise(nameof(IsServerArchiveMode));
                Raise(nameof(IsDeviceArchiveMode));
                Raise(nameof(ArchiveSourceLabel));
                Raise(nameof(IsArchiveLoading));
                Raise(nameof(IsArchiveMediaLoading));
                Raise(nameof(ArchiveStatusLabel));
                Raise(nameof(IsArchiveCalendarLoading));
                Raise(nameof(ArchiveLoadingRanges));
                Raise(nameof(ArchiveLoadingFromUtc));
                Raise(nameof(ArchiveLoadingToUtc));
                Raise(nameof(ArchiveSegments));
                Raise(nameof(ArchiveEvents));
                Raise(nameof(ArchiveCalendarRevision));
            }
            // Runs on every successful assignment, including a same-identity replacement, so
            // properties derived from the descriptor are re-read from the new instance.
            RefreshCameraConfiguration();
        }
    }
    /// <summary>
    /// Raises notifications only and changes no state. It covers the properties that read Camera or
    /// its Descriptor directly.
    /// </summary>
    public void RefreshCameraConfiguration()
    {
        Raise(nameof(HasCamera));
        Raise(nameof(CameraName));
        Raise(nameof(EmptyLabel));
        Raise(nameof(DeviceAddressLabel));
        Raise(nameof(HasDeviceAddress));
        Raise(nameof(StateBrush));
        Raise(nameof(HasArchive));
        Raise(nameof(HasServerArchive));
        Raise(nameof(HasDeviceArchive));
        Raise(nameof(CanViewArchive));
        Raise(nameof(CanExportArchive));
        Raise(nameof(IsArchiveExportAvailable));
        Raise(nameof(CanTakeSnapshot));
        Raise(nameof(ShowArchiveWatermark));
        Raise(nameof(IsDemoWatermarkVisible));
        Raise(nameof(DeviceArchiveSourceKey));
        Raise(nameof(HasDoors));
    }

    private WpfBitmap? _frame;
    public WpfBitmap? Frame
    {
        get => _frame;
        set
        {
            if (!Set(ref _frame, value, nameof(Frame))) return;
            // A cleared frame can no longer be a preview, so the preview flag is dropped along
            // with it.
            if (value is null) IsPreviewFrame = false;
            Raise(nameof(HasFrame));
        }
    }

    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (Set(ref _isPlaying, value, nameof(IsPlaying)))
                Raise(nameof(HasFrame));
        }
    }

    private bool _isPreviewFrame;
    public bool IsPreviewFrame
    {
        get => _isPreviewFrame;
        set => Set(ref _isPreviewFrame, value, nameof(IsPreviewFrame));
    }

    private bool _isConnectionLost;
    public bool IsConnectionLost
    {
        get => _isConnectionLost;
        set
        {
            if (!Set(ref _isConnectionLost, value, nameof(IsConnectionLost)))
                return;
            Raise(nameof(ShowConnectionLost));
        }
    }

    /// <summary>
    /// Hidden while browsing the archive even if the live connection is down. The IsArchiveMode
    /// setter raises this property for that reason.
    /// </summary>
    public bool ShowConnectionLost =>
        HasCamera && !IsArchiveMode && IsConnectionLost;

    public bool HasFrame => Frame is not null;
    public bool HasCamera => Camera is not null;
    public bool HasDoors => Camera?.HasDoors == true;
    /// <summary>
    /// With no camera the name falls back to a one-based cell label, for example "Ячейка 3" for
    /// Slot 2.
    /// </summary>
    public string CameraName => Camera?.Name ?? $"Ячейка {Slot + 1}";
    public string EmptyLabel => Camera is not null ? StatusLabel : "Выберите камеру справа";
    public string DeviceAddressLabel
    {
        get
        {
            // Empty when there is no camera or the host is blank after trimming. For a device type
            // of recorder, nvr or dvr (any case) with a positive Channel, the channel is appended,
            // so host H on channel 4 gives "H 4к". Other device types, or channel 0, show the host
            // alone.
            var descriptor = Camera?.Descriptor;
            var host = descriptor?.DeviceHost?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(host))
                return string.Empty;
            var deviceType = descriptor?.DeviceType ?? string.Empty;
            return (deviceType.Equals("recorder", StringComparison.OrdinalIgnoreCase)
                    || deviceType.Equals("nvr", StringComparison.OrdinalIgnoreCase)
                    || deviceType.Equals("dvr", StringComparison.OrdinalIgnoreCase))
                && descriptor!.Channel > 0
                    ? $"{host} {descriptor.Channel}к"
                    : host;
        }
    }
    public bool HasDeviceAddress => !string.IsNullOrWhiteSpace(DeviceAddressLabel);
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value, nameof(IsSelected)); }
    private bool _isAudioEnabled;
    private double _audioGainDb = 12;
    public bool IsAudioEnabled { get => _isAudioEnabled; set => Set(ref _isAudioEnabled, value, nameof(IsAudioEnabled)); }
    public double AudioGainDb
    {
        get => _audioGainDb;
        set
        {
            // Non-finite input, such as NaN or infinity, falls back to 12, and the result is
            // clamped to -12..30. For example, 40 is stored as 30 and -20 as -12. The label is
            // raised only if the stored value actually changed.
            if (Set(ref _audioGainDb, Math.Clamp(double.IsFinite(value) ? value : 12, -12, 30), nameof(AudioGainDb)))
                Raise(nameof(AudioGainLabel));
        }
    }
    /// <summary>
    /// The three-part format prints a sign and rounds to a whole number: 5 gives "+5 дБ", -3.4
    /// gives "-3 дБ", and 0 gives "0 дБ" with no sign.
    /// </summary>
    public string AudioGainLabel => $"{AudioGainDb:+0;-0;0} дБ";
    private double _audioLevel;
    /// <summary>
    /// Clamped to 0..1, so the level meter never leaves its range.
    /// </summary>
    public double AudioLevel { get => _audioLevel; set => Set(ref _audioLevel, Math.Clamp(value, 0, 1), nameof(AudioLevel)); }
    private string _status = "Выберите камеру";
    public string StatusLabel
    {
        get => _status;
        set
        {
            // EmptyLabel shows this status whenever a camera is assigned, so it is raised too.
            if (Set(ref _status, value, nameof(StatusLabel)))
                Raise(nameof(EmptyLabel));
        }
    }
    private StreamQuality _quality = StreamQuality.Sub;
    /// <summary>
    /// The stream quality in effect. A camera change resets RequestedQuality and the manual
    /// override but leaves this value as it was.
    /// </summary>
    public StreamQuality Quality { get => _quality; set { if (Set(ref _quality, value, nameof(Quality))) { Raise(nameof(QualityLabel)); Raise(nameof(IsMainQuality)); } } }
    private StreamQuality _requestedQuality = StreamQuality.Sub;
    public StreamQuality RequestedQuality { get => _requestedQuality; set => Set(ref _requestedQuality, value, nameof(RequestedQuality)); }
    private StreamQuality? _manualQualityOverride;
    public StreamQuality? ManualQualityOverride { get => _manualQualityOverride; set => Set(ref _manualQualityOverride, value, nameof(ManualQualityOverride)); }
    private bool _isQualityTransitioning;
    public bool IsQualityTransitioning { get => _isQualityTransitioning; set => Set(ref _isQualityTransitioning, value, nameof(IsQualityTransitioning)); }
    private bool _isDropTarget;
    public bool IsDropTarget { get => _isDropTarget; set => Set(ref _isDropTarget, value, nameof(IsDropTarget)); }
    private bool _isVisibleInWall = true;
    public bool IsVisibleInWall { get => _isVisibleInWall; set => Set(ref _isVisibleInWall, value, nameof(IsVisibleInWall)); }
    private double _pixelWidth;
    public double PixelWidth
    {
        get => _pixelWidth;
        set
        {
            // Every width-dependent value is captured before the change. Afterwards only those
            // whose result actually changed are raised, so a resize that crosses no threshold
            // raises nothing but PixelWidth.
            var wasLargeHd = IsLargeHdControl;
            var previousFontSize = ConnectionLostFontSize;
            var previousShowArchiveStatus = ShowArchiveStatus;
            var previousShowArchiveDirectionControls = ShowArchiveDirectionControls;
            var previousShowArchiveDate = ShowArchiveDate;
            var previousShowArchiveSpeedSlider = ShowArchiveSpeedSlider;

            if (!Set(ref _pixelWidth, value, nameof(PixelWidth))) return;
            if (wasLargeHd != IsLargeHdControl) Raise(nameof(IsLargeHdControl));
            // The font size is compared with a 0.01 tolerance, so tiny floating-point differences
            // do not cause needless notifications.
            if (Math.Abs(previousFontSize - ConnectionLostFontSize) > 0.01)
                Raise(nameof(ConnectionLostFontSize));
            if (previousShowArchiveStatus != ShowArchiveStatus)
                Raise(nameof(ShowArchiveStatus));
            if (previousShowArchiveDirectionControls != ShowArchiveDirectionControls)
                Raise(nameof(ShowArchiveDirectionControls));
            if (previousShowArchiveDate != ShowArchiveDate)
                Raise(nameof(ShowArchiveDate));
            if (previousShowArchiveSpeedSlider != ShowArchiveSpeedSlider)
                Raise(nameof(ShowArchiveSpeedSlider));
        }
    }

    private double _pixelHeight;
    public double PixelHeight
    {
        get => _pixelHeight;
        set
        {
            // Height affects only the connection-lost font size, so that is the only derived value
            // checked here.
            var previousFontSize = ConnectionLostFontSize;
            if (!Set(ref _pixelHeight, value, nameof(PixelHeight))) return;
            if (Math.Abs(previousFontSize - ConnectionLostFontSize) > 0.01)
                Raise(nameof(ConnectionLostFontSize));
        }
    }

    public bool IsLargeHdControl => PixelWidth >= 600;
    /// <summary>
    /// A non-positive size falls back to 320×180. The result is min(6% of width, 16% of height),
    /// clamped to 10..34. For 320×180: 19.2 vs 28.8 gives 19.2. For 1000×300: 60 vs 48 gives 48,
    /// clamped to 34.
    /// </summary>
    public double ConnectionLostFontSize
    {
        get
        {
            var width = PixelWidth > 0 ? PixelWidth : 320;
            var height = PixelHeight > 0 ? PixelHeight : 180;
            return Math.Clamp(Math.Min(width * 0.06, height * 0.16), 10, 34);
        }
    }
    /// <summary>
    /// Archive controls appear progressively as the cell widens: speed slider at 300, date at 390,
    /// status at 500 and direction buttons at 520 pixels.
    /// </summary>
    public bool ShowArchiveStatus => PixelWidth >= 500;
    public bool ShowArchiveDirectionControls => PixelWidth >= 520;
    public bool ShowArchiveDate => PixelWidth >= 390;
    public bool ShowArchiveSpeedSlider => PixelWidth >= 300;
    private int _digitalZoomLevel = 1;
    public int DigitalZoomLevel
    {
        get => _digitalZoomLevel;
        set
        {
            // Out-of-range levels are clamped to 1..9 before storing. Returning to level 1 also
            // recentres the pan through its setters, so pan bindings update too.
            var normalized = Math.Clamp(value, 1, 9);
            if (!Set(ref _digitalZoomLevel, normalized, nameof(DigitalZoomLevel))) return;
            if (normalized == 1)
            {
                DigitalPanX = 0;
                DigitalPanY = 0;
            }
            Raise(nameof(DigitalZoomScale));
            Raise(nameof(DigitalZoomLabel));
            Raise(nameof(IsDigitalZoomed));
        }
    }
    public double DigitalZoomScale => ZoomScaleForLevel(DigitalZoomLevel);
    public string DigitalZoomLabel => $"×{DigitalZoomScale:0.##}";
    /// <summary>
    /// Each level multiplies the scale by 1.25: level 1 gives 1, level 3 gives 1.5625 ("×1.56"),
    /// and level 9 gives about 5.96.
    /// </summary>
    public static double ZoomScaleForLevel(int level) => Math.Pow(1.25, Math.Clamp(level, 1, 9) - 1);
    public bool IsDigitalZoomed => DigitalZoomLevel > 1;
    private double _digitalPanX;
    public double DigitalPanX { get => _digitalPanX; set => Set(ref _digitalPanX, value, nameof(DigitalPanX)); }
    private double _digitalPanY;
    public double DigitalPanY { get => _digitalPanY; set => Set(ref _digitalPanY, value, nameof(DigitalPanY)); }
    private string _telemetryLabel = string.Empty;
    public string TelemetryLabel { get => _telemetryLabel; set { if (Set(ref _telemetryLabel, value, nameof(TelemetryLabel))) Raise(nameof(HasTelemetry)); } }
    public bool HasTelemetry => !string.IsNullOrWhiteSpace(TelemetryLabel);
    private bool _hasMotionState;
    /// <summary>
    /// False until the first SetMotionState call, so MotionLabel can stay hidden before any motion
    /// report arrives. A camera change sets it back to false.
    /// </summary>
    public bool HasMotionState { get => _hasMotionState; private set => Set(ref _hasMotionState, value, nameof(HasMotionState)); }
    private bool _isMotionActive;
    public bool IsMotionActive { get => _isMotionActive; private set { if (Set(ref _isMotionActive, value, nameof(IsMotionActive))) Raise(nameof(MotionLabel)); } }
    public string MotionLabel => IsMotionActive ? "ЕСТЬ ДВИЖЕНИЕ" : "НЕТ ДВИЖЕНИЯ";
    public void SetMotionState(bool active)
    {
        // Set first, so the label is marked as known by the time the active flag notifies.
        HasMotionState = true;
        IsMotionActive = active;
    }

    private bool _isManualRecording;
    private bool _isServerRecording;
    private bool _isManualRecordingPending;
    private bool _isArchiveMode;
    private bool _isArchiveLoading;
    private bool _isArchiveMediaLoading;
    private bool _isArchiveCalendarLoading;
    private string _archiveSourceKey = "server_archive";
    /// <summary>
    /// Guards only the read and swap of _archiveLoadLifetime. Cancel and Dispose run outside the
    /// lock.
    /// </summary>
    private readonly object _archiveLoadLifetimeGate = new();
    /// <summary>
    /// Replaced, not reused, on every renewal. Callers read ArchiveLoadCancellationToken when a
    /// load starts, and renewal cancels every token handed out before it.
    /// </summary>
    private CancellationTokenSource _archiveLoadLifetime = new();
    /// <summary>
    /// Raised on camera change and on ResetArchiveLoading, and stamped into each lease so late
    /// EndArchiveLoad calls from an older generation are ignored.
    /// </summary>
    private int _archiveLoadGeneration;
    /// <summary>
    /// Never reset, so lease tokens stay unique across generations and a stale token cannot remove
    /// a newer entry.
    /// </summary>
    private int _archiveLoadSequence;
    /// <summary>
    /// Active loads keyed by lease token. The visible ArchiveLoadingRanges is rebuilt from these
    /// values.
    /// </summary>
    private readonly Dictionary<int, ArchiveLoadingRange> _activeArchiveLoads = new();
    private IReadOnlyList<ArchiveLoadingRange> _archiveLoadingRanges = Array.Empty<ArchiveLoadingRange>();
    private DateTimeOffset _archiveLoadingFromUtc = DateTimeOffset.UtcNow;
    private DateTimeOffset _archiveLoadingToUtc = DateTimeOffset.UtcNow;
    private IReadOnlyList<ArchiveSegmentDescriptor> _archiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
    private IReadOnlyList<ArchiveEventDescriptor> _archiveEvents = Array.Empty<ArchiveEventDescriptor>();
    private bool _showArchiveEvents = true;
    private DateTimeOffset _archiveCursorUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Both start at midnight of the current UTC date, with a zero offset.
    /// </summary>
    private DateTimeOffset _archiveDayStartUtc = new(DateTimeOffset.UtcNow.Date, TimeSpan.Zero);
    private TimeSpan _archiveViewDuration = TimeSpan.FromDays(1);
    private DateTimeOffset _archiveViewStartUtc = new(DateTimeOffset.UtcNow.Date, TimeSpan.Zero);
    private bool _isArchivePlaying = true;
    private int _archiveDirection = 1;
    private double _archiveSpeed = 1;
    private int _archiveSpeedIndex;
    private string _archiveWatermarkIdentity = string.Empty;
    private bool _isArchiveWaitingForRecord;
    private bool _archiveFrameReady;
    private int _archiveCalendarRevision;
    /// <summary>
    /// Caches for which days, ranges and months are already loaded. They are public and mutable and
    /// are filled by code outside this class. This class only clears them, on camera change and in
    /// ResetArchiveIndexState.
    /// </summary>
    public HashSet<DateOnly> LoadedArchiveDays { get; } = new();
    public HashSet<DateOnly> LoadedArchiveEventDays { get; } = new();
    public HashSet<DateOnly> LoadingArchiveEventDays { get; } = new();
    public Dictionary<DateOnly, DateTimeOffset> ArchiveLoadedThroughUtc { get; } = new();
    public List<(DateTimeOffset Start, DateTimeOffset End)> LoadedArchiveRanges { get; } = new();
    /// <summary>
    /// Ranges that came back empty, each with the time after which they may be queried again.
    /// </summary>
    public List<(DateTimeOffset Start, DateTimeOffset End, DateTimeOffset RetryAt)> EmptyArchiveRangeRetries { get; } = new();
    /// <summary>
    /// Each gate has a count of one, so it serializes whoever waits on it. This class never
    /// acquires either gate itself.
    /// </summary>
    public SemaphoreSlim ArchiveLoadGate { get; } = new(1, 1);
    public HashSet<DateOnly> ArchiveRecordedDays { get; } = new();
    public HashSet<DateOnly> LoadedArchiveMonths { get; } = new();
    public HashSet<DateOnly> LoadedArchiveCalendarDays { get; } = new();
    public SemaphoreSlim ArchiveCalendarLoadGate { get; } = new(1, 1);

    public bool IsManualRecording { get => _isManualRecording; private set => Set(ref _isManualRecording, value, nameof(IsManualRecording)); }
    public bool IsServerRecording { get => _isServerRecording; private set => Set(ref _isServerRecording, value, nameof(IsServerRecording)); }
    public bool IsManualRecordingPending { get => _isManualRecordingPending; set => Set(ref _isManualRecordingPending, value, nameof(IsManualRecordingPending)); }
    private string _recordingReason = "none";
    public string RecordingReason { get => _recordingReason; private set => Set(ref _recordingReason, value, nameof(RecordingReason)); }
    /// <summary>
    /// The only path, apart from the camera reset, that sets these three private setters.
    /// IsManualRecordingPending is not touched here.
    /// </summary>
    public void SetRecordingState(RecordingStateMessage state)
    {
        IsManualRecording = state.ManualActive;
        IsServerRecording = state.IsRecording;
        RecordingReason = state.Reason;
    }
    private static bool IsRecorder(string deviceType) =>
        deviceType.Equals("recorder", StringComparison.OrdinalIgnoreCase) ||
        deviceType.Equals("nvr", StringComparison.OrdinalIgnoreCase) ||
        deviceType.Equals("dvr", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With no camera a new neutral grey brush is created on each read.
    /// </summary>
    public Brush StateBrush => Camera?.StateBrush ?? new SolidColorBrush(Color.FromRgb(70, 78, 84));
    public bool HasArchive => HasServerArchive || HasDeviceArchive;
    public bool CanViewArchive => Camera?.Descriptor.CanViewArchive == true;
    public bool CanExportArchive => Camera?.Descriptor.CanExportArchive == true;
    /// <summary>
    /// CanViewArchive is already false with no camera, so this equals CanViewArchive.
    /// </summary>
    public bool HasServerArchive => Camera is not null && CanViewArchive;
    /// <summary>
    /// A device archive needs archive rights, a recorder-type device (recorder, nvr or dvr), and at
    /// least one archive source whose Kind is "device", compared without regard to case.
    /// </summary>
    public bool HasDeviceArchive => Camera is not null &&
        CanViewArchive &&
        IsRecorder(Camera.Descriptor.DeviceType) &&
        Camera.Descriptor.ArchiveSources?.Any(x => x.Kind.Equals("device", StringComparison.OrdinalIgnoreCase)) == true;
    public bool IsArchiveExportAvailable => IsArchiveMode && CanExportArchive;
    /// <summary>
    /// Live snapshots are allowed whenever a camera is assigned. In archive mode they also need
    /// export rights.
    /// </summary>
    public bool CanTakeSnapshot => Camera is not null && (!IsArchiveMode || CanExportArchive);
    /// <summary>
    /// The watermark covers archive viewing without export rights, and only when there is an
    /// identity to print.
    /// </summary>
    public bool ShowArchiveWatermark => IsArchiveMode && CanViewArchive && !CanExportArchive &&
                                        !string.IsNullOrWhiteSpace(ArchiveWatermarkIdentity);
    private bool _showDemoWatermark;
    public bool ShowDemoWatermark
    {
        get => _showDemoWatermark;
        set
        {
            if (Set(ref _showDemoWatermark, value, nameof(ShowDemoWatermark)))
                Raise(nameof(IsDemoWatermarkVisible));
        }
    }
    public bool IsDemoWatermarkVisible => ShowDemoWatermark && HasCamera;
    public string ArchiveWatermarkIdentity
    {
        get => _archiveWatermarkIdentity;
        set
        {
            // Null becomes empty and the value is trimmed, so whitespace-only identities turn off
            // the watermark.
            if (Set(ref _archiveWatermarkIdentity, value?.Trim() ?? string.Empty, nameof(ArchiveWatermarkIdentity)))
            {
                Raise(nameof(ArchiveWatermarkText));
                Raise(nameof(ShowArchiveWatermark));
            }
        }
    }
    /// <summary>
    /// The date comes from local DateTime.Now on each read. RefreshArchiveWatermarkDate re-raises
    /// the text so bindings pick up a new day.
    /// </summary>
    public string ArchiveWatermarkText => string.IsNullOrWhiteSpace(ArchiveWatermarkIdentity)
        ? string.Empty
        : $"{ArchiveWatermarkIdentity}  ·  {DateTime.Now:dd.MM.yyyy}";
    public void RefreshArchiveWatermarkDate() => Raise(nameof(ArchiveWatermarkText));
    /// <summary>
    /// Key of the first "device" archive source, or null when there is none.
    /// </summary>
    public string? DeviceArchiveSourceKey => Camera?.Descriptor.ArchiveSources?
        .FirstOrDefault(x => x.Kind.Equals("device", StringComparison.OrdinalIgnoreCase))?.Key;
    public bool IsArchiveMode
    {
        get => _isArchiveMode;
        set
        {
            if (Set(ref _isArchiveMode, value, nameof(IsArchiveMode)))
            {
                // Leaving the archive drops the media-loading flag through its setter, so
                // ArchiveStatusLabel is raised as well.
                if (!value) IsArchiveMediaLoading = false;
                Raise(nameof(IsServerArchiveMode));
                Raise(nameof(IsDeviceArchiveMode));
                Raise(nameof(IsArchiveExportAvailable));
                Raise(nameof(CanTakeSnapshot));
                Raise(nameof(ShowArchiveWatermark));
                Raise(nameof(ShowConnectionLost));
            }
        }
    }

    public string ArchiveSourceKey
    {
        get => _archiveSourceKey;
        set
        {
            // A blank key falls back to "server_archive". Any other key, after trimming, counts as
            // a device archive in the two mode properties below.
            var normalized = string.IsNullOrWhiteSpace(value) ? "server_archive" : value.Trim();
            if (Set(ref _archiveSourceKey, normalized, nameof(ArchiveSourceKey)))
            {
                Raise(nameof(IsServerArchiveMode));
                Raise(nameof(IsDeviceArchiveMode));
                Raise(nameof(ArchiveSourceLabel));
            }
        }
    }
    public bool IsServerArchiveMode => IsArchiveMode && ArchiveSourceKey.Equals("server_archive", StringComparison.OrdinalIgnoreCase);
    public bool IsDeviceArchiveMode => IsArchiveMode && !ArchiveSourceKey.Equals("server_archive", StringComparison.OrdinalIgnoreCase);
    public string ArchiveSourceLabel => ArchiveSourceKey.Equals("server_archive", StringComparison.OrdinalIgnoreCase)
        ? "АРХИВ СЕРВЕРА"
        : "АРХИВ УСТРОЙСТВА";
    public bool IsArchiveLoading
    {
        get => _isArchiveLoading;
        private set
        {
            if (Set(ref _isArchiveLoading, value, nameof(IsArchiveLoading)))
                Raise(nameof(ArchiveStatusLabel));
        }
    }

    public bool IsArchiveMediaLoading
    {
        get => _isArchiveMediaLoading;
        set
        {
            if (Set(ref _isArchiveMediaLoading, value, nameof(IsArchiveMediaLoading)))
                Raise(nameof(ArchiveStatusLabel));
        }
    }

    public bool IsArchiveCalendarLoading
    {
        get => _isArchiveCalendarLoading;
        set => Set(ref _isArchiveCalendarLoading, value, nameof(IsArchiveCalendarLoading));
    }

    public IReadOnlyList<ArchiveLoadingRange> ArchiveLoadingRanges
    {
        get => _archiveLoadingRanges;
        private set => Set(ref _archiveLoadingRanges, value, nameof(ArchiveLoadingRanges));
    }

    public DateTimeOffset ArchiveLoadingFromUtc
    {
        get => _archiveLoadingFromUtc;
        private set => Set(ref _archiveLoadingFromUtc, value, nameof(ArchiveLoadingFromUtc));
    }

    public DateTimeOffset ArchiveLoadingToUtc
    {
        get => _archiveLoadingToUtc;
        private set => Set(ref _archiveLoadingToUtc, value, nameof(ArchiveLoadingToUtc));
    }

    /// <summary>
    /// Times are converted to UTC, a fresh token is taken from the sequence, and the range joins
    /// the active set. The lease records the current generation. Passing it to EndArchiveLoad
    /// removes the range, unless a reset has happened in between.
    /// </summary>
    public ArchiveLoadLease BeginArchiveLoad(DateTimeOffset fromUtc, DateTimeOffset toUtc)
    {
        fromUtc = fromUtc.ToUniversalTime();
        toUtc = toUtc.ToUniversalTime();
        var token = ++_archiveLoadSequence;
        _activeArchiveLoads[token] = new ArchiveLoadingRange(fromUtc, toUtc);
        RefreshArchiveLoadingRanges();
        return new ArchiveLoadLease(_archiveLoadGeneration, token);
    }

    public void EndArchiveLoad(ArchiveLoadLease lease)
    {
        // A lease from before a reset is ignored. Its range was already cleared, and its token is
        // never reissued.
        if (lease.Generation != _archiveLoadGeneration)
            return;
        _activeArchiveLoads.Remove(lease.Token);
        RefreshArchiveLoadingRanges();
    }

    /// <summary>
    /// Cancels in-flight loads through their token, invalidates outstanding leases and empties the
    /// active set, which turns IsArchiveLoading off.
    /// </summary>
    public void ResetArchiveLoading()
    {
        RenewArchiveLoadLifetime();
        _archiveLoadGeneration++;
        _activeArchiveLoads.Clear();
        RefreshArchiveLoadingRanges();
    }

    public CancellationToken ArchiveLoadCancellationToken
    {
        get
        {
            // Read under the same lock used by the swap, so a caller never gets a token from a
            // source that is halfway through being replaced.
            lock (_archiveLoadLifetimeGate)
                return _archiveLoadLifetime.Token;
        }
    }

    private void RenewArchiveLoadLifetime()
    {
        CancellationTokenSource previous;
        lock (_archiveLoadLifetimeGate)
        {
            previous = _archiveLoadLifetime;
            _archiveLoadLifetime = new CancellationTokenSource();
        }
        // The old source is cancelled before it is disposed, so anyone still holding its token
        // sees the cancellation. ObjectDisposedException from Cancel is swallowed.
        try { previous.Cancel(); } catch (ObjectDisposedException) { }
        previous.Dispose();
    }

    /// <summary>
    /// Stops loading and clears transient flags but keeps loaded segments, events and the day and
    /// range caches, so the archive can resume without reloading them. The calendar source is
    /// cancelled but neither disposed nor cleared.
    /// </summary>
    public void SuspendArchiveIndexState()
    {
        ResetArchiveLoading();
        ArchiveCalendarLoadLifetime?.Cancel();
        ArchivePlaybackFailed = false;
        IsArchiveCalendarLoading = false;
        LoadingArchiveEventDays.Clear();
        IsArchiveWaitingForRecord = false;
        IsArchiveMediaLoading = false;
        ArchiveFrameReady = false;
    }

    /// <summary>
    /// Same as the suspend step, but it also discards every loaded segment, event and cache, and
    /// bumps ArchiveCalendarRevision so calendar consumers refetch.
    /// </summary>
    public void ResetArchiveIndexState()
    {
        ResetArchiveLoading();
        ArchiveCalendarLoadLifetime?.Cancel();
        ArchiveSegments = Array.Empty<ArchiveSegmentDescriptor>();
        ArchiveEvents = Array.Empty<ArchiveEventDescriptor>();
        ArchivePlaybackFailed = false;
        LoadedArchiveDays.Clear();
        LoadedArchiveEventDays.Clear();
        LoadingArchiveEventDays.Clear();
        ArchiveLoadedThroughUtc.Clear();
        LoadedArchiveRanges.Clear();
        EmptyArchiveRangeRetries.Clear();
        ArchiveRecordedDays.Clear();
        LoadedArchiveMonths.Clear();
        LoadedArchiveCalendarDays.Clear();
        ArchiveCalendarRevision++;
        IsArchiveWaitingForRecord = false;
        IsArchiveMediaLoading = false;
        ArchiveFrameReady = false;
    }

    private void RefreshArchiveLoadingRanges()
    {
        // Sorted by start time. The overall span runs from the earliest start to the latest end of
        // any range. For example, 10:00–12:00 and 11:00–11:30 give 10:00–12:00. With no active
        // loads the span keeps its previous values.
        ArchiveLoadingRanges = _activeArchiveLoads.Values.OrderBy(x => x.StartUtc).ToArray();
        IsArchiveLoading = ArchiveLoadingRanges.Count > 0;
        if (!IsArchiveLoading)
            return;
        ArchiveLoadingFromUtc = ArchiveLoadingRanges[0].StartUtc;
        ArchiveLoadingToUtc = ArchiveLoadingRanges.Max(x => x.EndUtc);
    }

    public IReadOnlyList<ArchiveSegmentDescriptor> ArchiveSegments
    {
        get => _archiveSegments;
        set => Set(ref _archiveSegments, value, nameof(ArchiveSegments));
    }

    public IReadOnlyList<ArchiveEventDescriptor> ArchiveEvents
    {
        get => _archiveEvents;
        set => Set(ref _archiveEvents, value, nameof(ArchiveEvents));
    }

    public bool ShowArchiveEvents
    {
        get => _showArchiveEvents;
        set => Set(ref _showArchiveEvents, value, nameof(ShowArchiveEvents));
    }

    public DateTimeOffset ArchiveCursorUtc
    {
        get => _archiveCursorUtc;
        set
        {
            if (!Set(ref _archiveCursorUtc, value, nameof(ArchiveCursorUtc))) return;
            Raise(nameof(ArchiveCursorLabel));
            Raise(nameof(ArchiveTimeLabel));
            Raise(nameof(ArchiveDateLabel));
        }
    }
    /// <summary>
    /// These labels use a fixed five-hour offset, not the machine's time zone.
    /// </summary>
    public string ArchiveCursorLabel => ArchiveCursorUtc.ToOffset(TimeSpan.FromHours(5)).ToString("dd.MM.yyyy  HH:mm:ss");
    public string ArchiveTimeLabel => ArchiveCursorUtc.ToOffset(TimeSpan.FromHours(5)).ToString("HH:mm:ss");
    public string ArchiveDateLabel => ArchiveCursorUtc.ToOffset(TimeSpan.FromHours(5)).ToString("dd.MM.yyyy");
    public DateTimeOffset ArchiveDayStartUtc
    {
        get => _archiveDayStartUtc;
        set => Set(ref _archiveDayStartUtc, value, nameof(ArchiveDayStartUtc));
    }
    public DateTimeOffset ArchiveViewStartUtc
    {
        get => _archiveViewStartUtc;
        set => Set(ref _archiveViewStartUtc, value, nameof(ArchiveViewStartUtc));
    }
    public TimeSpan ArchiveViewDuration
    {
        get => _archiveViewDuration;
        set => Set(ref _archiveViewDuration, value, nameof(ArchiveViewDuration));
    }

    public bool IsArchivePlaying
    {
        get => _isArchivePlaying;
        set
        {
            if (!Set(ref _isArchivePlaying, value, nameof(IsArchivePlaying))) return;
            Raise(nameof(ArchivePlayGlyph));
            Raise(nameof(ArchiveStatusLabel));
        }
    }
    public string ArchivePlayGlyph => IsArchivePlaying ? "⏸" : "▶";
    public int ArchiveDirection
    {
        get => _archiveDirection;
        // Any negative value is stored as -1. Zero or positive is stored as 1.
        set => Set(ref _archiveDirection, value < 0 ? -1 : 1, nameof(ArchiveDirection));
    }
    public double ArchiveSpeed
    {
        get => _archiveSpeed;
        set { if (Set(ref _archiveSpeed, value, nameof(ArchiveSpeed))) Raise(nameof(ArchiveSpeedLabel)); }
    }
    public int ArchiveSpeedIndex
    {
        get => _archiveSpeedIndex;
        set => Set(ref _archiveSpeedIndex, value, nameof(ArchiveSpeedIndex));
    }
    /// <summary>
    /// At most one decimal: 0.5 gives "x0.5", 2 gives "x2".
    /// </summary>
    public string ArchiveSpeedLabel => $"x{ArchiveSpeed:0.#}";
    public bool IsArchiveWaitingForRecord
    {
        get => _isArchiveWaitingForRecord;
        set
        {
            if (!Set(ref _isArchiveWaitingForRecord, value, nameof(IsArchiveWaitingForRecord))) return;
            // With nothing recorded to wait for, media loading is switched off so the status shows
            // the no-records text.
            if (value) IsArchiveMediaLoading = false;
            Raise(nameof(ArchiveStatusLabel));
        }
    }
    /// <summary>
    /// Priority order: any loading first, then waiting for a record, then play or pause.
    /// </summary>
    public string ArchiveStatusLabel =>
        IsArchiveLoading || IsArchiveMediaLoading
            ? "ЗАГРУЗКА"
            : IsArchiveWaitingForRecord
                ? "НЕТ ЗАПИСЕЙ"
                : IsArchivePlaying ? "ВОСПРОИЗВЕДЕНИЕ" : "ПАУЗА";
    public bool ArchiveFrameReady
    {
        get => _archiveFrameReady;
        set => Set(ref _archiveFrameReady, value, nameof(ArchiveFrameReady));
    }
    /// <summary>
    /// A plain auto-property with no change notification.
    /// </summary>
    public int ArchiveSessionVersion { get; set; }
    /// <summary>
    /// Set when the archive source failed for good; leaving archive or choosing another source
    /// clears it.
    /// </summary>
    public bool ArchivePlaybackFailed { get; set; }
    public CancellationTokenSource? ArchiveCalendarLoadLifetime { get; set; }
    public int ArchiveCalendarRevision
    {
        get => _archiveCalendarRevision;
        set => Set(ref _archiveCalendarRevision, value, nameof(ArchiveCalendarRevision));
    }
    /// <summary>
    /// A half-open match: a segment covers its StartUtc but not its EndUtc. It is a linear scan
    /// over ArchiveSegments.
    /// </summary>
    public bool HasRecordAt(DateTimeOffset utc) =>
        ArchiveSegments.Any(x => utc >= x.StartUtc && utc < x.EndUtc);

    /// <summary>
    /// Any quality other than Main is labelled "SUB".
    /// </summary>
    public string QualityLabel => Quality == StreamQuality.Main ? "MAIN" : "SUB";
    public bool IsMainQuality => Quality == StreamQuality.Main;
}
