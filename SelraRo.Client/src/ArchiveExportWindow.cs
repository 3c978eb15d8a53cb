/*
 * Lets the user pick a time range from a camera's recorded archive, preview it, optionally mark a
 * 16:9 crop zone on the frame, and queue the range as an export job through the archive export
 * manager. OpenAsync and job selection both go through LoadCameraAsync, which sets the cursor,
 * view and selection and fills the timeline from a per-camera, per-source cache.
 * EnsureTimelineRangeAsync asks the server connection only for ranges not yet covered, and
 * StartPreviewAsync then starts a video decoder at the cursor. A load counter is bumped by every
 * load or clear, and async continuations from an older load compare against it and drop their
 * results. Boundary text boxes use fixed digit masks and are read in a fixed device offset, while
 * crop zones are kept as fractions of the frame.
 */
using SelraRo.Client.Controls;
using SelraRo.Client.Models;
using SelraRo.Client.Services;
using SelraRo.Contracts;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelraRo.Client;

public partial class ArchiveExportWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Every time shown in the labels and boxes, and every typed boundary, goes through this fixed
    /// five-hour offset rather than the machine's local zone; all stored values stay in UTC.
    /// </summary>
    private static readonly TimeSpan DeviceOffset = TimeSpan.FromHours(5);

    private readonly ArchiveExportManager _manager;
    private readonly ServerConnection _connection;
    /// <summary>
    /// Default view over the manager's job collection, filtered by FilterJob so completed jobs can
    /// be hidden.
    /// </summary>
    private readonly ICollectionView _jobsView;
    /// <summary>
    /// Holds, for each camera and archive source, the segments already fetched and the UTC ranges
    /// already requested; GetTimelineCache normalizes the source, so a null or blank source shares
    /// the "server_archive" entry. Entries live as long as the window.
    /// </summary>
    private readonly Dictionary<(int CameraId, string ArchiveSource), TimelineCacheEntry> _timelineCache = [];
    private CameraDescriptor? _camera;
    private string _archiveSource = "server_archive";
    /// <summary>
    /// Job loaded from the list; while set, the add button saves into this job instead of creating
    /// a new one.
    /// </summary>
    private ArchiveExportJob? _editingJob;
    /// <summary>
    /// The only decoder whose frames and positions are shown; decoder callbacks compare themselves
    /// against this field by reference and drop their output once it has been replaced.
    /// </summary>
    private LibAvVideoDecoder? _previewDecoder;
    /// <summary>
    /// Cancels the previous in-flight timeline request when a new uncovered range is requested.
    /// </summary>
    private CancellationTokenSource? _loadLifetime;
    /// <summary>
    /// Cursor time at which the current preview started; decoder positions are offsets added to it.
    /// </summary>
    private DateTimeOffset _previewBaseUtc;
    private bool _playing;
    /// <summary>
    /// Set while code writes the boundary boxes itself, so ApplyBoundaryInputs ignores those
    /// writes.
    /// </summary>
    private bool _updatingInputs;
    /// <summary>
    /// Suppresses CropRegionCheckBox_Changed while ConfigureCropSelection sets the check box from
    /// code.
    /// </summary>
    private bool _updatingCrop;
    /// <summary>
    /// Window_Closing only lets the window close once ShutdownAsync has set this.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Incremented by each LoadCameraAsync and ClearWorkspaceAsync; code after an await compares
    /// its captured value with this and stops if another load or clear has started meanwhile.
    /// </summary>
    private int _loadVersion;
    private IReadOnlyList<ArchiveSegmentDescriptor> _timelineSegments = [];
    private DateTimeOffset _timelineCursorUtc = DateTimeOffset.UtcNow;
    private DateTimeOffset _timelineViewStartUtc = DateTimeOffset.UtcNow.AddHours(-1.5);
    private TimeSpan _timelineViewDuration = TimeSpan.FromHours(3);
    private DateTimeOffset? _selectionStartUtc;
    private DateTimeOffset? _selectionEndUtc;
    /// <summary>
    /// Crop zone as fractions (0 to 1) of frame width and height, so it does not depend on the
    /// overlay's on-screen size.
    /// </summary>
    private ArchiveCropRegion? _cropRegion;
    /// <summary>
    /// Pointer drag state: the mode, the clamped point where the drag began and the crop rectangle
    /// at that moment, used by the move and draw branches of CropOverlay_MouseMove.
    /// </summary>
    private CropPointerMode _cropPointerMode;
    private Point _cropPointerStart;
    private Rect _cropStartRectangle;

    public ArchiveExportWindow(ArchiveExportManager manager, ServerConnection connection)
    {
        _manager = manager;
        _connection = connection;
        InitializeComponent();
        // Pasted text is routed through the same digit mask as typing; BoundaryInput_Pasting
        // cancels the default paste.
        foreach (var input in new[] { StartDateBox, StartTimeBox, EndDateBox, EndTimeBox }) DataObject.AddPastingHandler(input, BoundaryInput_Pasting);
        DataContext = manager;
        _jobsView = CollectionViewSource.GetDefaultView(manager.Jobs);
        _jobsView.Filter = FilterJob;
        // With live filtering, FilterJob is re-run whenever a job's IsCompleted changes, so
        // finished jobs drop out while hide-completed is checked; a view that cannot live-filter
        // is refreshed only by HideCompleted_Click.
        if (_jobsView is ICollectionViewLiveShaping liveView && liveView.CanChangeLiveFiltering)
        {
            liveView.LiveFilteringProperties.Add(nameof(ArchiveExportJob.IsCompleted));
            liveView.IsLiveFiltering = true;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<ArchiveSegmentDescriptor> TimelineSegments { get => _timelineSegments; private set { _timelineSegments = value; Raise(nameof(TimelineSegments)); } }
    /// <summary>
    /// The setter converts to UTC and also rewrites the cursor label in the device offset.
    /// </summary>
    public DateTimeOffset TimelineCursorUtc
    {
        get => _timelineCursorUtc;
        set
        {
            _timelineCursorUtc = value.ToUniversalTime();
            Raise(nameof(TimelineCursorUtc));
            CursorLabel.Text = _timelineCursorUtc.ToOffset(DeviceOffset).ToString("dd.MM.yyyy  HH:mm:ss");
        }
    }
    public DateTimeOffset TimelineViewStartUtc { get => _timelineViewStartUtc; set { _timelineViewStartUtc = value.ToUniversalTime(); Raise(nameof(TimelineViewStartUtc)); } }
    public TimeSpan TimelineViewDuration { get => _timelineViewDuration; set { _timelineViewDuration = value; Raise(nameof(TimelineViewDuration)); } }
    public DateTimeOffset? SelectionStartUtc { get => _selectionStartUtc; private set { _selectionStartUtc = value?.ToUniversalTime(); Raise(nameof(SelectionStartUtc)); } }
    public DateTimeOffset? SelectionEndUtc { get => _selectionEndUtc; private set { _selectionEndUtc = value?.ToUniversalTime(); Raise(nameof(SelectionEndUtc)); } }

    /// <summary>
    /// Brings the window forward and starts a new draft for the given camera. A null camera, or one
    /// whose CanExportArchive is false, clears the workspace instead. Segments and ranges handed in
    /// by the caller are merged into the cache first, so the initial view may need no server
    /// request. A null cursor means five seconds before now, and any selected job is dropped so the
    /// load does not edit it.
    /// </summary>
    public async Task OpenAsync(
        CameraDescriptor? camera,
        DateTimeOffset? cursorUtc,
        string? archiveSource = null,
        IReadOnlyList<ArchiveSegmentDescriptor>? cachedSegments = null,
        IReadOnlyList<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)>? cachedRanges = null)
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        if (camera is not null && !camera.CanExportArchive)
        {
            await ClearWorkspaceAsync();
            return;
        }

        if (camera is null)
        {
            await ClearWorkspaceAsync();
            return;
        }

        archiveSource = NormalizeArchiveSource(archiveSource);
        SeedTimelineCache(camera.Id, archiveSource, cachedSegments, cachedRanges);
        JobsList.SelectedItem = null;
        _editingJob = null;
        await LoadCameraAsync(camera, archiveSource, cursorUtc ?? DateTimeOffset.UtcNow.AddSeconds(-5), null, null);
    }

    /// <summary>
    /// Resets the preview and crop, centres a three-hour view on the clamped cursor and sets a
    /// default selection of cursor to cursor plus five minutes, unless startUtc and endUtc are
    /// given. It then loads the viewed range, moves the cursor into the nearest recording, and
    /// falls back to loading the whole device-offset day when the view holds nothing. For a fresh
    /// draft the selection is re-anchored on the recording under the cursor, and a paused preview
    /// is started last.
    /// </summary>
    private async Task LoadCameraAsync(CameraDescriptor camera, string archiveSource, DateTimeOffset cursorUtc, DateTimeOffset? startUtc, DateTimeOffset? endUtc)
    {
        var version = ++_loadVersion;
        _camera = camera;
        _archiveSource = NormalizeArchiveSource(archiveSource);
        _playing = false;
        PlayButton.Content = "\uE768";
        PreviewImage.Source = null;
        // _editingJob must already be set here for its crop to be restored;
        // JobsList_SelectionChanged sets it first, while OpenAsync clears it so a new draft starts
        // without crop.
        ConfigureCropSelection(_editingJob?.CropRegion);
        WorkspaceTitle.Text = camera.Name.ToUpperInvariant();
        WorkspaceSubtitle.Text = $"{(_archiveSource == "server_archive" ? "АРХИВ СЕРВЕРА" : "АРХИВ УСТРОЙСТВА")}  ·  Устройство {camera.DeviceId}  ·  канал {camera.Channel}  ·  {camera.Vendor.ToUpperInvariant()}";
        EmptyWorkspace.Visibility = Visibility.Collapsed;

        TimelineCursorUtc = ClampToNow(cursorUtc);
        TimelineViewDuration = TimeSpan.FromHours(3);
        // Example: a cursor of 12:00 UTC gives a view from 10:30 to 13:30.
        TimelineViewStartUtc = TimelineCursorUtc - TimeSpan.FromTicks(TimelineViewDuration.Ticks / 2);
        TimelineSegments = GetTimelineCache(camera.Id, _archiveSource).Segments;
        SelectionStartUtc = startUtc ?? TimelineCursorUtc;
        SelectionEndUtc = endUtc ?? ClampToNow(TimelineCursorUtc.AddMinutes(5));
        // When the cursor sits at the current time, ClampToNow makes the end equal the start, so
        // the end is set one minute after the start.
        if (SelectionEndUtc <= SelectionStartUtc) SelectionEndUtc = SelectionStartUtc.Value.AddMinutes(1);
        UpdateBoundaryInputs();
        UpdateWorkspaceState();
        await EnsureTimelineRangeAsync(TimelineViewStartUtc, TimelineViewStartUtc + TimelineViewDuration, version);
        // A newer load or a clear began during the await, so this load stops without touching the
        // workspace.
        if (version != _loadVersion) return;
        // TryMoveCursorToNearestRecording returns false only when there are no segments, so this
        // runs exactly when the fetched view held none. Example: a cursor at 20:30 UTC is 01:30 of
        // the next day at +5, so the fetched day starts at 00:00 device time, which is 19:00 UTC
        // on the cursor's own date.
        if (!TryMoveCursorToNearestRecording() && TimelineSegments.Count == 0)
        {
            var deviceDay = TimelineCursorUtc.ToOffset(DeviceOffset).Date;
            var start = new DateTimeOffset(deviceDay, DeviceOffset).ToUniversalTime();
            await EnsureTimelineRangeAsync(start, ClampToNow(start.AddDays(1)), version);
            if (version != _loadVersion) return;
            TryMoveCursorToNearestRecording();
        }
        // Only for a new draft: if the cursor (possibly moved above) lies inside a recording, the
        // selection runs from the cursor to the earlier of that segment's end and cursor plus five
        // minutes. Example: cursor 10:00, segment ending 10:03 gives 10:00 to 10:03.
        if (startUtc is null && TimelineSegments.Any(x => TimelineCursorUtc >= x.StartUtc && TimelineCursorUtc < x.EndUtc))
        {
            SelectionStartUtc = TimelineCursorUtc;
            var segment = TimelineSegments.First(x => TimelineCursorUtc >= x.StartUtc && TimelineCursorUtc < x.EndUtc);
            SelectionEndUtc = ClampToNow(segment.EndUtc < TimelineCursorUtc.AddMinutes(5) ? segment.EndUtc : TimelineCursorUtc.AddMinutes(5));
            UpdateBoundaryInputs();
            UpdateWorkspaceState();
        }
        // Paused, so only the first decoded frame is shown.
        await StartPreviewAsync(false);
    }

    private async Task ClearWorkspaceAsync()
    {
        // Bumping the counter makes any pending load discard its results.
        _loadVersion++;
        _camera = null;
        _editingJob = null;
        TimelineSegments = [];
        SelectionStartUtc = null;
        SelectionEndUtc = null;
        PreviewImage.Source = null;
        ConfigureCropSelection(null);
        EmptyWorkspace.Visibility = Visibility.Visible;
        WorkspaceTitle.Text = "НОВЫЙ ЭКСПОРТ";
        WorkspaceSubtitle.Text = "Выберите архивную камеру через контекстное меню";
        // The flag is set while the boxes are emptied, so ApplyBoundaryInputs ignores these
        // writes.
        _updatingInputs = true;
        StartDateBox.Text = StartTimeBox.Text = EndDateBox.Text = EndTimeBox.Text = string.Empty;
        _updatingInputs = false;
        await StopPreviewAsync();
        UpdateWorkspaceState();
    }

    /// <summary>
    /// Skips the request when a single cached range fully contains from to to; otherwise it cancels
    /// any earlier request, fetches the range and merges both the segments and the requested range
    /// into the cache. Results and error messages are applied only while the passed version is
    /// still current, and cancellation is ignored silently.
    /// </summary>
    private async Task EnsureTimelineRangeAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, int version)
    {
        if (_camera is null) return;
        var cache = GetTimelineCache(_camera.Id, _archiveSource);
        if (IsRangeCovered(cache.LoadedRanges, fromUtc, toUtc))
        {
            TimelineSegments = cache.Segments;
            return;
        }

        // Cancelling makes the older request's await throw OperationCanceledException, which its
        // own catch swallows.
        _loadLifetime?.Cancel();
        _loadLifetime?.Dispose();
        _loadLifetime = new CancellationTokenSource();
        try
        {
            var timeline = await _connection.GetArchiveTimelineAsync(_camera.Id, fromUtc, toUtc, _archiveSource, _loadLifetime.Token);
            if (version != _loadVersion) return;
            cache.Segments = MergeSegments(cache.Segments.Concat(timeline.Segments));
            // The requested bounds are recorded rather than the segments found, so stretches
            // without recordings are not requested again.
            cache.LoadedRanges = MergeRanges(cache.LoadedRanges.Append((fromUtc.ToUniversalTime(), toUtc.ToUniversalTime())));
            TimelineSegments = cache.Segments;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (version == _loadVersion) ValidationText.Text = $"Не удалось загрузить шкалу архива: {ex.Message}";
        }
    }

    /// <summary>
    /// Stops the current decoder, then streams from the cursor to the earlier of the segment's end
    /// and thirty minutes later; with no segment under the cursor the preview is blanked and
    /// nothing is started. In paused mode the decoder is stopped after its first frame, leaving a
    /// still image. If no frame arrives in ten seconds, the preview is restarted once.
    /// </summary>
    private async Task StartPreviewAsync(bool play, int retry = 0)
    {
        await StopPreviewAsync();
        if (_camera is null) return;
        var segment = TimelineSegments.FirstOrDefault(x => TimelineCursorUtc >= x.StartUtc && TimelineCursorUtc < x.EndUtc);
        if (segment is null)
        {
            PreviewImage.Source = null;
            return;
        }

        _playing = play;
        PlayButton.Content = play ? "\uE769" : "\uE768";
        _previewBaseUtc = TimelineCursorUtc;
        var previewEnd = segment.EndUtc < TimelineCursorUtc.AddMinutes(30) ? segment.EndUtc : TimelineCursorUtc.AddMinutes(30);
        var decoder = new LibAvVideoDecoder(_camera.Id, StreamQuality.Main, _connection.BuildArchiveStreamUri(_camera.Id, TimelineCursorUtc, previewEnd, 1, 1, _archiveSource));
        _previewDecoder = decoder;
        var firstFrame = 0;
        // The handler hands the frame to the Dispatcher, so it may run off the UI thread; the
        // bitmap is frozen so the UI thread can use it, and the frame is disposed even if bitmap
        // creation throws.
        decoder.FrameReady += frame =>
        {
            BitmapSource bitmap;
            try
            {
                bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels, frame.Stride);
                bitmap.Freeze();
            }
            finally
            {
                frame.Dispose();
            }
            // Interlocked.Exchange marks the first frame exactly once even if callbacks overlap;
            // RetryPreviewIfNeededAsync reads the same flag.
            var isFirstFrame = Interlocked.Exchange(ref firstFrame, 1) == 0;
            Dispatcher.BeginInvoke(() =>
            {
                // Drops frames from a decoder that has been replaced or whose camera is no longer
                // loaded.
                if (!ReferenceEquals(_previewDecoder, decoder) || _camera?.Id != decoder.CameraId) return;
                PreviewImage.Source = bitmap;
                if (CropRegionCheckBox.IsChecked == true)
                {
                    // The default crop needs the frame size, so it is created only once a frame
                    // has arrived.
                    EnsureDefaultCropRegion(bitmap.PixelWidth, bitmap.PixelHeight);
                    RenderCropSelection();
                }
                // Passing this decoder makes StopPreviewAsync stop nothing if a newer preview has
                // already replaced it.
                if (!play && isFirstFrame) _ = StopPreviewAsync(decoder);
            });
        };
        // In play mode the decoder position moves the cursor. Example: a preview started at
        // 10:00:00 that reports 00:00:12 puts the cursor at 10:00:12.
        decoder.PositionChanged += position =>
        {
            if (!play) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(_previewDecoder, decoder)) TimelineCursorUtc = ClampToNow(_previewBaseUtc + position);
            });
        };
        _ = RetryPreviewIfNeededAsync(decoder, play, retry, () => Volatile.Read(ref firstFrame) != 0);
    }

    /// <summary>
    /// After ten seconds, restarts the preview on the UI thread if this decoder is still current,
    /// has produced no frame and a camera is loaded. The restart passes retry 1, so it is not
    /// retried again.
    /// </summary>
    private async Task RetryPreviewIfNeededAsync(LibAvVideoDecoder decoder, bool play, int retry, Func<bool> hasFrame)
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        if (retry < 1 && !hasFrame() && ReferenceEquals(_previewDecoder, decoder) && _camera is not null)
            await Dispatcher.InvokeAsync(() => StartPreviewAsync(play, retry + 1));
    }

    /// <summary>
    /// With an expected decoder it stops only if that one is still current. The field is cleared
    /// before disposal is awaited so callbacks already see it replaced; disposal exceptions are
    /// swallowed.
    /// </summary>
    private async Task StopPreviewAsync(LibAvVideoDecoder? expected = null)
    {
        var decoder = _previewDecoder;
        if (expected is not null && !ReferenceEquals(decoder, expected)) return;
        _previewDecoder = null;
        if (decoder is not null) { try { await decoder.DisposeAsync(); } catch { } }
    }

    private async void Timeline_SeekRequested(object? sender, ArchiveSeekEventArgs e)
    {
        TimelineCursorUtc = e.CursorUtc;
        // The preview restarts at the new cursor and keeps the current play or pause state.
        await StartPreviewAsync(_playing);
    }

    private async void Timeline_ViewChanged(object? sender, ArchiveViewChangedEventArgs e)
    {
        TimelineViewStartUtc = e.StartUtc;
        TimelineViewDuration = e.Duration;
        // Only the final view of a drag or zoom triggers a fetch, so intermediate steps send no
        // requests.
        if (e.IsFinal) await EnsureTimelineRangeAsync(e.StartUtc, e.StartUtc + e.Duration, _loadVersion);
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_camera is null) return;
        // Toggles the state and restarts the preview from the current cursor.
        _playing = !_playing;
        await StartPreviewAsync(_playing);
    }

    private void SetBoundary_Click(object sender, RoutedEventArgs e)
    {
        if (_camera is null || sender is not Button { Tag: string boundary }) return;
        // A Tag of "start" sets the start; any other string Tag sets the end.
        if (boundary == "start") SelectionStartUtc = TimelineCursorUtc;
        else SelectionEndUtc = TimelineCursorUtc;
        UpdateBoundaryInputs();
        ApplyDraftToEditingJob();
        UpdateWorkspaceState();
    }

    private void BoundaryInput_LostFocus(object sender, RoutedEventArgs e) => ApplyBoundaryInputs();

    /// <summary>
    /// A Tag of "date" picks the date mask, anything else the time mask; each underscore is a digit
    /// slot.
    /// </summary>
    private static string BoundaryMask(TextBox input)
        => Equals(input.Tag, "date") ? "__.__.____" : "__:__:__";

    private static bool IsMaskPosition(string mask, int index)
        => index >= 0 && index < mask.Length && mask[index] == '_';

    /// <summary>
    /// If the text has exactly the mask's length, digits are copied slot by slot and separators
    /// come from the mask; otherwise all digits are poured into the slots in order and spare digits
    /// are dropped. Example: "9:05" in a time box becomes "90:5_:__".
    /// </summary>
    private static string NormalizeBoundaryText(TextBox input)
    {
        var mask = BoundaryMask(input);
        var value = mask.ToCharArray();
        var typed = input.Text ?? string.Empty;
        if (typed.Length == mask.Length)
        {
            for (var index = 0; index < mask.Length; index++)
            {
                if (IsMaskPosition(mask, index) && char.IsDigit(typed[index])) value[index] = typed[index];
            }
        }
        else
        {
            var digits = typed.Where(char.IsDigit).ToArray();
            for (int index = 0, digit = 0; index < mask.Length && digit < digits.Length; index++)
            {
                if (IsMaskPosition(mask, index)) value[index] = digits[digit++];
            }
        }
        return new string(value);
    }

    /// <summary>
    /// Returns the first digit slot from start in the given direction, or mask.Length going forward
    /// or -1 going back when none is left. Example: for "__:__:__", start 2 forward gives 3.
    /// </summary>
    private static int FindMaskPosition(string mask, int start, int direction)
    {
        for (var index = start; index >= 0 && index < mask.Length; index += direction)
            if (IsMaskPosition(mask, index)) return index;
        return direction > 0 ? mask.Length : -1;
    }

    /// <summary>
    /// Clears only digit slots inside the selection, with the range clamped to the array.
    /// </summary>
    private static void ClearMaskedSelection(char[] value, string mask, int start, int length)
    {
        for (int index = Math.Max(0, start), end = Math.Min(value.Length, start + length); index < end; index++)
            if (IsMaskPosition(mask, index)) value[index] = '_';
    }

    /// <summary>
    /// Works in overwrite mode: the selection is cleared first, then digits are written from the
    /// first slot at or after the selection start, and digits beyond the last slot are dropped.
    /// Example: "12:34:56" with the caret at 3, typing "7", gives "12:74:56" with the caret at 4.
    /// </summary>
    private static void InsertMaskedDigits(TextBox input, string text)
    {
        var mask = BoundaryMask(input);
        var value = NormalizeBoundaryText(input).ToCharArray();
        ClearMaskedSelection(value, mask, input.SelectionStart, input.SelectionLength);
        var index = FindMaskPosition(mask, input.SelectionStart, 1);
        foreach (var digit in text.Where(char.IsDigit))
        {
            if (index >= mask.Length) break;
            value[index] = digit;
            index = FindMaskPosition(mask, index + 1, 1);
        }
        input.Text = new string(value);
        input.CaretIndex = Math.Min(index, mask.Length);
        input.SelectionLength = 0;
    }

    /// <summary>
    /// Reformats the text to the mask on focus, keeps a selection clamped to the new length, or
    /// else puts the caret on the next digit slot.
    /// </summary>
    private void BoundaryInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox input) return;
        var caret = input.SelectionStart;
        var selectedLength = input.SelectionLength;
        input.Text = NormalizeBoundaryText(input);
        if (selectedLength > 0) input.Select(caret, Math.Min(selectedLength, input.Text.Length - caret));
        else input.CaretIndex = FindMaskPosition(BoundaryMask(input), caret, 1);
    }

    private void BoundaryInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox input && e.Text.Any(char.IsDigit)) InsertMaskedDigits(input, e.Text);
        // Always handled, so non-digit input never reaches the box.
        e.Handled = true;
    }

    private void BoundaryInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is TextBox input && e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            InsertMaskedDigits(input, e.DataObject.GetData(DataFormats.UnicodeText) as string ?? string.Empty);
        // The default paste is always cancelled; only the digits of Unicode text are inserted.
        e.CancelCommand();
    }

    /// <summary>
    /// Enter applies both boundaries and drops focus. Delete and Backspace replace a slot with an
    /// underscore instead of removing characters, so the layout never shifts, and plain Left and
    /// Right skip over separators. Example: Backspace in "12:34:56" with the caret at 3 gives
    /// "1_:34:56" with the caret at 1.
    /// </summary>
    private void BoundaryInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox input) return;
        if (e.Key == Key.Enter)
        {
            ApplyBoundaryInputs();
            Keyboard.ClearFocus();
            e.Handled = true;
            return;
        }
        var mask = BoundaryMask(input);
        if (e.Key is Key.Delete or Key.Back)
        {
            var value = NormalizeBoundaryText(input).ToCharArray();
            var caret = input.SelectionStart;
            if (input.SelectionLength > 0) ClearMaskedSelection(value, mask, input.SelectionStart, input.SelectionLength);
            else if (FindMaskPosition(mask, e.Key == Key.Back ? input.CaretIndex - 1 : input.CaretIndex, e.Key == Key.Back ? -1 : 1) is var position and >= 0 && position < value.Length)
            {
                value[position] = '_';
                caret = position;
            }
            input.Text = new string(value);
            input.CaretIndex = Math.Clamp(caret, 0, mask.Length);
            input.SelectionLength = 0;
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Left)
        {
            // A backward search with no slot left returns -1, so the caret is clamped to 0.
            input.CaretIndex = Math.Max(0, FindMaskPosition(mask, input.CaretIndex - 1, -1));
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Right)
        {
            // Searching from one past the caret moves to the next slot, and past the last slot it
            // returns mask.Length, placing the caret at the end.
            input.CaretIndex = FindMaskPosition(mask, input.CaretIndex + 1, 1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Both boundaries must parse, otherwise a message is shown and adding is disabled. The end is
    /// clamped to now and the start is not.
    /// </summary>
    private void ApplyBoundaryInputs()
    {
        if (_updatingInputs || _camera is null) return;
        if (!TryReadBoundary(StartDateBox, StartTimeBox, out var start) || !TryReadBoundary(EndDateBox, EndTimeBox, out var end))
        {
            ValidationText.Text = "Проверьте дату и время.";
            AddQueueButton.IsEnabled = false;
            return;
        }

        SelectionStartUtc = start;
        SelectionEndUtc = ClampToNow(end);
        ApplyDraftToEditingJob();
        UpdateWorkspaceState();
    }

    private void ApplyDraftToEditingJob()
    {
        // Changes only an editable job and only for a non-empty range; the crop is copied, or
        // cleared when the check box is off.
        if (_editingJob is not { IsEditable: true } || SelectionStartUtc is not { } start || SelectionEndUtc is not { } end || end <= start) return;
        _editingJob.StartUtc = start;
        _editingJob.EndUtc = end;
        _editingJob.CropRegion = CropRegionCheckBox.IsChecked == true ? _cropRegion : null;
    }

    private void UpdateBoundaryInputs()
    {
        // Invariant culture and the device offset make the written text match what TryReadBoundary
        // parses back.
        _updatingInputs = true;
        try
        {
            if (SelectionStartUtc is { } start)
            {
                var time = start.ToOffset(DeviceOffset);
                StartDateBox.Text = time.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                StartTimeBox.Text = time.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (SelectionEndUtc is { } end)
            {
                var time = end.ToOffset(DeviceOffset);
                EndDateBox.Text = time.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                EndTimeBox.Text = time.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        finally { _updatingInputs = false; }
    }

    private void UpdateWorkspaceState()
    {
        // The end must follow the start and lie no more than one second past the current time.
        var valid = _camera is not null && SelectionStartUtc is { } start && SelectionEndUtc is { } end && end > start && end <= DateTimeOffset.UtcNow.AddSeconds(1);
        var cropValid = CropRegionCheckBox.IsChecked != true || _cropRegion is { IsValid: true };
        var addEnabled = valid && cropValid;
        // Shows no message when adding is allowed or no camera is loaded, and reports a range
        // problem before a crop problem.
        ValidationText.Text = addEnabled || _camera is null ? string.Empty : !valid ? "Конец должен быть позже начала и не находиться в будущем." : "Нарисуйте зону обрезки 16:9 на кадре.";
        // Adding is allowed for a new draft or an editable job.
        AddQueueButton.IsEnabled = addEnabled && _editingJob is null or { IsEditable: true };
        AddQueueButton.Content = _editingJob is null ? "ДОБАВИТЬ В ОЧЕРЕДЬ" : "СОХРАНИТЬ ИЗМЕНЕНИЯ";
        var editable = _camera is not null && _editingJob is null or { IsEditable: true };
        StartDateBox.IsEnabled = StartTimeBox.IsEnabled = EndDateBox.IsEnabled = EndTimeBox.IsEnabled = editable;
        PlayButton.IsEnabled = _camera is not null;
        CropRegionCheckBox.IsEnabled = editable && _camera is not null;
    }

    private void AddQueue_Click(object sender, RoutedEventArgs e)
    {
        // Reads the boxes first, so text typed without leaving the box is used.
        ApplyBoundaryInputs();
        if (_camera is null || SelectionStartUtc is not { } start || SelectionEndUtc is not { } end || end <= start) return;
        if (_editingJob is null)
        {
            // A new draft becomes a manager job; selecting it raises JobsList_SelectionChanged.
            var job = _manager.Add(_camera, _archiveSource, start, end, CropRegionCheckBox.IsChecked == true ? _cropRegion : null);
            JobsList.SelectedItem = job;
            JobsList.ScrollIntoView(job);
        }
        else
        {
            // For an edited job, the draft is copied into it and it is passed back to the
            // manager's Retry.
            ApplyDraftToEditingJob();
            _manager.Retry(_editingJob);
        }
        _editingJob = null;
        JobsList.SelectedItem = null;
        AddQueueButton.Content = "ДОБАВИТЬ В ОЧЕРЕДЬ";
    }

    private async void JobsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Loads the job's camera and source with the cursor and selection at the job's range;
        // _editingJob is set first so the job's crop is restored.
        if (JobsList.SelectedItem is not ArchiveExportJob job) return;
        _editingJob = job;
        await LoadCameraAsync(job.Camera, job.ArchiveSource, job.StartUtc, job.StartUtc, job.EndUtc);
        UpdateWorkspaceState();
    }

    private void DeleteJob_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ArchiveExportJob job }) return;
        // The workspace is cleared only when removal succeeds and the removed job was the one
        // being edited.
        if (_manager.Remove(job) && ReferenceEquals(_editingJob, job))
        {
            _editingJob = null;
            JobsList.SelectedItem = null;
            _ = ClearWorkspaceAsync();
        }
        // Marked handled so the routed click goes no further up.
        e.Handled = true;
    }

    private async void ConvertJob_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Only jobs reporting CanConvert are passed to the manager.
        if (sender is not FrameworkElement { DataContext: ArchiveExportJob job } || !job.CanConvert) return;
        await _manager.ConvertToMp4Async(job);
    }

    private void CropRegionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingCrop) return;
        CropOverlay.Visibility = CropRegionCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Turning crop on with a frame shown creates the default zone if none is valid.
        if (CropRegionCheckBox.IsChecked == true && PreviewImage.Source is BitmapSource image) EnsureDefaultCropRegion(image.PixelWidth, image.PixelHeight);
        RenderCropSelection();
        ApplyDraftToEditingJob();
        UpdateWorkspaceState();
    }

    /// <summary>
    /// Pressing inside the current crop zone starts a move, anywhere else a new drawing. The mouse
    /// is captured so moves outside the overlay are still tracked.
    /// </summary>
    private void CropOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (CropRegionCheckBox.IsChecked != true || !TryGetDisplayedVideoBounds(out var bounds)) return;
        var point = ClampPoint(e.GetPosition(CropOverlay), bounds);
        _cropPointerStart = point;
        _cropStartRectangle = GetCropDisplayRectangle(bounds);
        _cropPointerMode = !_cropStartRectangle.IsEmpty && _cropStartRectangle.Contains(point) ? CropPointerMode.Move : CropPointerMode.Draw;
        CropOverlay.CaptureMouse();
        e.Handled = true;
    }

    private void CropOverlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (_cropPointerMode == CropPointerMode.None || !TryGetDisplayedVideoBounds(out var bounds)) return;
        var point = ClampPoint(e.GetPosition(CropOverlay), bounds);
        if (_cropPointerMode == CropPointerMode.Move)
        {
            // The rectangle is shifted by the pointer delta and clamped so it stays inside the
            // displayed video.
            var x = Math.Clamp(_cropStartRectangle.X + point.X - _cropPointerStart.X, bounds.Left, bounds.Right - _cropStartRectangle.Width);
            var y = Math.Clamp(_cropStartRectangle.Y + point.Y - _cropPointerStart.Y, bounds.Top, bounds.Bottom - _cropStartRectangle.Height);
            SetCropFromDisplayRectangle(new Rect(x, y, _cropStartRectangle.Width, _cropStartRectangle.Height), bounds);
        }
        else
        {
            SetCropFromDisplayRectangle(CreateAspectRectangle(_cropPointerStart, point, bounds), bounds);
        }
        e.Handled = true;
    }

    private void CropOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_cropPointerMode == CropPointerMode.None) return;
        _cropPointerMode = CropPointerMode.None;
        CropOverlay.ReleaseMouseCapture();
        // A drawing that ended too small leaves no crop, so the default zone is restored from the
        // frame size.
        if (_cropRegion is null && PreviewImage.Source is BitmapSource source) EnsureDefaultCropRegion(source.PixelWidth, source.PixelHeight);
        ApplyDraftToEditingJob();
        UpdateWorkspaceState();
        e.Handled = true;
    }

    private void CropOverlay_SizeChanged(object sender, SizeChangedEventArgs e) => RenderCropSelection();

    /// <summary>
    /// Sets the crop and check box without triggering CropRegionCheckBox_Changed, then shows or
    /// hides the overlay.
    /// </summary>
    private void ConfigureCropSelection(ArchiveCropRegion? cropRegion)
    {
        _cropRegion = cropRegion;
        _updatingCrop = true;
        CropRegionCheckBox.IsChecked = cropRegion is not null;
        _updatingCrop = false;
        CropOverlay.Visibility = cropRegion is not null ? Visibility.Visible : Visibility.Collapsed;
        RenderCropSelection();
    }

    /// <summary>
    /// Keeps any valid crop; otherwise builds a centred 16:9 zone at most 72% of the frame's width
    /// and height, in fractions. Example: 1920x1080 gives 0.72 by 0.72 at 0.14, 0.14; for 2560x1080
    /// the height hits 0.96, so it becomes 0.72 with width 0.54.
    /// </summary>
    private void EnsureDefaultCropRegion(int pixelWidth, int pixelHeight)
    {
        if (_cropRegion is { IsValid: true } || pixelWidth <= 0 || pixelHeight <= 0) return;
        const double maxWidth = 0.72, maxHeight = 0.72, ratio = 16d / 9d;
        var width = maxWidth;
        var height = width * pixelWidth / ratio / pixelHeight;
        if (height > maxHeight)
        {
            height = maxHeight;
            width = height * pixelHeight * ratio / pixelWidth;
        }
        _cropRegion = new ArchiveCropRegion((1 - width) / 2, (1 - height) / 2, width, height);
    }

    /// <summary>
    /// Computes where the uniformly scaled frame sits inside the overlay. Example: an 800x600
    /// overlay and a 1920x1080 frame give scale 0.4167 and bounds 800x450 at (0, 75).
    /// </summary>
    private bool TryGetDisplayedVideoBounds(out Rect bounds)
    {
        bounds = Rect.Empty;
        if (PreviewImage.Source is not BitmapSource image || image.PixelWidth <= 0 || image.PixelHeight <= 0 || CropOverlay.ActualWidth <= 0 || CropOverlay.ActualHeight <= 0) return false;
        var scale = Math.Min(CropOverlay.ActualWidth / image.PixelWidth, CropOverlay.ActualHeight / image.PixelHeight);
        var width = image.PixelWidth * scale;
        var height = image.PixelHeight * scale;
        bounds = new Rect((CropOverlay.ActualWidth - width) / 2, (CropOverlay.ActualHeight - height) / 2, width, height);
        return width > 0 && height > 0;
    }

    /// <summary>
    /// Turns the fractional crop into overlay coordinates inside the video bounds; empty when there
    /// is no valid crop.
    /// </summary>
    private Rect GetCropDisplayRectangle(Rect bounds)
    {
        if (_cropRegion is not { IsValid: true } crop) return Rect.Empty;
        return new Rect(
            bounds.X + crop.X * bounds.Width,
            bounds.Y + crop.Y * bounds.Height,
            crop.Width * bounds.Width,
            crop.Height * bounds.Height);
    }

    private void SetCropFromDisplayRectangle(Rect rectangle, Rect bounds)
    {
        // A rectangle under 8 units in either direction clears the crop; otherwise it is stored as
        // fractions clamped to 0 to 1.
        if (rectangle.Width < 8 || rectangle.Height < 8) _cropRegion = null;
        else _cropRegion = new ArchiveCropRegion(
            Math.Clamp((rectangle.X - bounds.X) / bounds.Width, 0, 1),
            Math.Clamp((rectangle.Y - bounds.Y) / bounds.Height, 0, 1),
            Math.Clamp(rectangle.Width / bounds.Width, 0, 1),
            Math.Clamp(rectangle.Height / bounds.Height, 0, 1));
        RenderCropSelection();
    }

    private void RenderCropSelection()
    {
        // Hidden when crop is off, no frame is shown, or the crop is missing or invalid.
        if (CropRegionCheckBox.IsChecked != true || !TryGetDisplayedVideoBounds(out var bounds) || _cropRegion is not { IsValid: true })
        {
            CropSelectionRectangle.Visibility = Visibility.Collapsed;
            return;
        }
        var rectangle = GetCropDisplayRectangle(bounds);
        Canvas.SetLeft(CropSelectionRectangle, rectangle.X);
        Canvas.SetTop(CropSelectionRectangle, rectangle.Y);
        CropSelectionRectangle.Width = rectangle.Width;
        CropSelectionRectangle.Height = rectangle.Height;
        CropSelectionRectangle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds a 16:9 rectangle anchored at start and growing toward end. Its width is the smaller
    /// of the horizontal drag and the vertical drag times 16/9, and is limited by the room left to
    /// the bounds edge. Example: start (100,100) and end (260,150) give width 88.9 and height 50.
    /// </summary>
    private static Rect CreateAspectRectangle(Point start, Point end, Rect bounds)
    {
        const double ratio = 16d / 9d;
        var dx = end.X >= start.X ? 1d : -1d;
        var dy = end.Y >= start.Y ? 1d : -1d;
        var maxWidth = dx > 0 ? bounds.Right - start.X : start.X - bounds.Left;
        var maxHeight = dy > 0 ? bounds.Bottom - start.Y : start.Y - bounds.Top;
        var width = Math.Min(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y) * ratio);
        width = Math.Min(width, Math.Min(maxWidth, maxHeight * ratio));
        var height = width / ratio;
        return new Rect(dx > 0 ? start.X : start.X - width, dy > 0 ? start.Y : start.Y - height, width, height);
    }

    /// <summary>
    /// Keeps the pointer inside the displayed video so crops cannot start or extend past it.
    /// </summary>
    private static Point ClampPoint(Point point, Rect bounds) => new(
        Math.Clamp(point.X, bounds.Left, bounds.Right),
        Math.Clamp(point.Y, bounds.Top, bounds.Bottom));

    private void StartExport_Click(object sender, RoutedEventArgs e) => _manager.StartPending();

    /// <summary>
    /// Re-runs FilterJob when the hide-completed check box changes.
    /// </summary>
    private void HideCompleted_Click(object sender, RoutedEventArgs e) => _jobsView.Refresh();

    /// <summary>
    /// Shows every job while the check box is unchecked or not yet created.
    /// </summary>
    private bool FilterJob(object value) => HideCompletedCheckBox?.IsChecked != true
        || value is not ArchiveExportJob { IsCompleted: true };

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer opens an existing path.
        Directory.CreateDirectory(_manager.ExportFolder);
        Process.Start(new ProcessStartInfo("explorer.exe", _manager.ExportFolder) { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    /// <summary>
    /// Closing only hides the window and keeps its state, unless ShutdownAsync allowed it.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Sets the close flag, cancels any timeline request and stops the preview before really
    /// closing.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _allowClose = true;
        _loadLifetime?.Cancel();
        await StopPreviewAsync();
        Close();
    }

    /// <summary>
    /// Accepts one- or two-digit day, month and hour, with optional seconds, and reads the result
    /// in the device offset. Example: 10:00:00 typed becomes 05:00:00 UTC.
    /// </summary>
    private static bool TryReadBoundary(TextBox dateBox, TextBox timeBox, out DateTimeOffset utc)
    {
        utc = default;
        if (!DateTime.TryParseExact(dateBox.Text.Trim(), new[] { "d.M.yyyy", "dd.MM.yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) ||
            !TimeSpan.TryParseExact(timeBox.Text.Trim(), new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" }, System.Globalization.CultureInfo.InvariantCulture, out var time))
            return false;
        utc = new DateTimeOffset(DateTime.SpecifyKind(date.Date + time, DateTimeKind.Unspecified), DeviceOffset).ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Caps a value at the current time and returns it in UTC.
    /// </summary>
    private static DateTimeOffset ClampToNow(DateTimeOffset value)
        => value > DateTimeOffset.UtcNow ? DateTimeOffset.UtcNow : value.ToUniversalTime();

    /// <summary>
    /// Returns true if the cursor already lies inside a recording. Otherwise it moves to the
    /// closest candidate: a segment's start if the cursor is before it, else 100 ms before its end
    /// (or its start for very short segments), and the view is re-centred. Example: a cursor at
    /// 10:00 with segments 08:00 to 09:00 and 10:20 to 11:00 moves to 10:20.
    /// </summary>
    private bool TryMoveCursorToNearestRecording()
    {
        if (TimelineSegments.Count == 0) return false;
        if (TimelineSegments.Any(x => TimelineCursorUtc >= x.StartUtc && TimelineCursorUtc < x.EndUtc)) return true;
        var nearest = TimelineSegments
            .Select(segment => TimelineCursorUtc < segment.StartUtc
                ? segment.StartUtc
                : segment.EndUtc > segment.StartUtc.AddMilliseconds(100)
                    ? segment.EndUtc.AddMilliseconds(-100)
                    : segment.StartUtc)
            .OrderBy(candidate => Math.Abs((candidate - TimelineCursorUtc).Ticks))
            .First();
        TimelineCursorUtc = nearest;
        TimelineViewStartUtc = nearest - TimeSpan.FromTicks(TimelineViewDuration.Ticks / 2);
        return true;
    }

    /// <summary>
    /// Sorts by start and end, then joins each segment into the previous result when both share
    /// RecordType and it starts within one second of that result's end. Example: 10:00 to 10:10 and
    /// 10:10:01 to 10:20 become 10:00 to 10:20.
    /// </summary>
    private static IReadOnlyList<ArchiveSegmentDescriptor> MergeSegments(IEnumerable<ArchiveSegmentDescriptor> source)
    {
        var result = new List<ArchiveSegmentDescriptor>();
        foreach (var item in source.OrderBy(x => x.StartUtc).ThenBy(x => x.EndUtc))
        {
            if (result.Count > 0 && result[^1].RecordType == item.RecordType && item.StartUtc <= result[^1].EndUtc.AddSeconds(1))
                result[^1] = result[^1] with { EndUtc = item.EndUtc > result[^1].EndUtc ? item.EndUtc : result[^1].EndUtc };
            else result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Creates an empty entry on first use for the normalized key.
    /// </summary>
    private TimelineCacheEntry GetTimelineCache(int cameraId, string source)
    {
        var key = (cameraId, NormalizeArchiveSource(source));
        if (_timelineCache.TryGetValue(key, out var cache)) return cache;
        cache = new TimelineCacheEntry();
        _timelineCache[key] = cache;
        return cache;
    }
    /// <summary>
    /// Merges segments and ranges already known to the caller into the cache, so
    /// EnsureTimelineRangeAsync can skip those ranges.
    /// </summary>
    private void SeedTimelineCache(
        int cameraId,
        string source,
        IReadOnlyList<ArchiveSegmentDescriptor>? segments,
        IReadOnlyList<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)>? ranges)
    {
        var cache = GetTimelineCache(cameraId, source);
        if (segments is { Count: > 0 })
            cache.Segments = MergeSegments(cache.Segments.Concat(segments));
        if (ranges is { Count: > 0 })
            cache.LoadedRanges = MergeRanges(cache.LoadedRanges.Concat(ranges));
    }

    private static string NormalizeArchiveSource(string? source) =>
        string.IsNullOrWhiteSpace(source) ? "server_archive" : source.Trim();

    /// <summary>
    /// Coverage needs one range spanning the whole request; MergeRanges joins touching ranges so
    /// they count as one.
    /// </summary>
    private static bool IsRangeCovered(
        IReadOnlyList<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)> ranges,
        DateTimeOffset fromUtc,
        DateTimeOffset toUtc)
        => ranges.Any(range => range.FromUtc <= fromUtc && range.ToUtc >= toUtc);

    /// <summary>
    /// Drops empty or inverted ranges, sorts by start and merges ranges that overlap or touch.
    /// Example: 10:00 to 11:00 and 11:00 to 12:00 become 10:00 to 12:00.
    /// </summary>
    private static IReadOnlyList<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)> MergeRanges(
        IEnumerable<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)> source)
    {
        var result = new List<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)>();
        foreach (var range in source.Where(x => x.ToUtc > x.FromUtc).OrderBy(x => x.FromUtc))
        {
            if (result.Count > 0 && range.FromUtc <= result[^1].ToUtc)
                result[^1] = (result[^1].FromUtc, range.ToUtc > result[^1].ToUtc ? range.ToUtc : result[^1].ToUtc);
            else
                result.Add((range.FromUtc.ToUniversalTime(), range.ToUtc.ToUniversalTime()));
        }
        return result;
    }

    /// <summary>
    /// Both lists are replaced with merged copies rather than changed in place.
    /// </summary>
    private sealed class TimelineCacheEntry
    {
        public IReadOnlyList<ArchiveSegmentDescriptor> Segments { get; set; } = [];
        public IReadOnlyList<(DateTimeOffset FromUtc, DateTimeOffset ToUtc)> LoadedRanges { get; set; } = [];
    }

    private void Raise(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    /// <summary>
    /// None means no drag is in progress; Draw and Move select the branch in CropOverlay_MouseMove.
    /// </summary>
    private enum CropPointerMode { None, Draw, Move }
}
