/*
 * Draws a horizontal archive timeline: a grey band of recorded segments, animated loading ranges,
 * event markers grouped into clusters above the band, a selection range, time ticks and a playback
 * cursor. Every time is turned into an x position by ToX, using ViewStartUtc and ViewDuration.
 * Mouse input drives the view: dragging pans it, the wheel zooms around the pointer (or pans with
 * Shift), and a click seeks. These raise SeekRequested and ViewChanged for the host. Hovering the
 * band raises PreviewRequested once per minute, and the host answers through ShowPreview; hovering
 * a marker shows an event card instead. Both popups sit on a canvas hosted in an adorner, which
 * lets them extend above this control, whose own drawing is clipped to its bounds.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using SelraRo.Client.Models;
using SelraRo.Contracts;

namespace SelraRo.Client.Controls;

/// <summary>
/// Adds no visual children of its own: everything in the strip is drawn in OnRender. The popup
/// canvas is the only live visual, and it is reached through the adorner.
/// </summary>
public sealed class ArchiveTimelineControl : FrameworkElement
{
    /// <summary>
    /// Height of the strip above the record band where event triangles sit. The band starts at this
    /// y, and event hit testing accepts y from 0 to this value plus 2.
    /// </summary>
    private const double EventMarkerHeight = 10;
    private const double EventTriangleHalfWidth = 5.5;
    /// <summary>
    /// Markers closer than 2 × 5.5 + 3 = 14 DIPs are merged into one cluster by
    /// BuildVisibleEventMarkers and AddEventMarkerCluster.
    /// </summary>
    private const double EventTriangleMinimumGap = 3;
    /// <summary>
    /// The record band spans y 10 to 28. Preview hovering reacts only inside it, and loading
    /// overlays are drawn at exactly this height.
    /// </summary>
    private const double RecordBandHeight = 18;
    /// <summary>
    /// Matches the built frame: the image is 178 × 100, plus 2 px padding and 1 px border on each
    /// side, giving 184 wide and 106 high. The 8 px arrow overlapping by 1 px adds 7, giving 113.
    /// </summary>
    private const double PreviewPopupWidth = 184;
    private const double PreviewPopupHeight = 113;
    /// <summary>
    /// Used to centre the event card on its marker and to lift it above the control. The card's
    /// MinHeight is also set from this value.
    /// </summary>
    private const double EventPopupWidth = 282;
    private const double EventPopupHeight = 174;

    /// <summary>
    /// Fixed UTC+5 offset used for event times in the card and for tick labels and their alignment,
    /// regardless of the machine's time zone.
    /// </summary>
    private static readonly TimeSpan DeviceOffset = TimeSpan.FromHours(5);
    private static readonly Color GreenEventMarkerColor = Color.FromRgb(0x22, 0xB5, 0x69);
    private static readonly Color OrangeEventMarkerColor = Color.FromRgb(0xE2, 0x94, 0x3C);
    private static readonly Color RedEventMarkerColor = Color.FromRgb(0xE2, 0x48, 0x52);
    private static readonly Color BlueEventMarkerColor = Color.FromRgb(0x34, 0x91, 0xDC);
    /// <summary>
    /// Built once and frozen, so every render reuses the same brush and pen per colour.
    /// ResolveEventMarkerPalette picks among them by comparing colour values.
    /// </summary>
    private static readonly EventMarkerPalette GreenEventMarker = CreateEventMarkerPalette(GreenEventMarkerColor);
    private static readonly EventMarkerPalette OrangeEventMarker = CreateEventMarkerPalette(OrangeEventMarkerColor);
    private static readonly EventMarkerPalette RedEventMarker = CreateEventMarkerPalette(RedEventMarkerColor);
    private static readonly EventMarkerPalette BlueEventMarker = CreateEventMarkerPalette(BlueEventMarkerColor);
    /// <summary>
    /// Outline drawn around every triangle, whatever the marker's fill colour.
    /// </summary>
    private static readonly Pen EventMarkerOutline = CreateFrozenPen(Color.FromRgb(0x2B, 0x91, 0xCE), 0.85);

    /// <summary>
    /// Accepts any enumerable; only ArchiveSegmentDescriptor items are drawn, and others are
    /// skipped by OfType. AffectsRender redraws only when the property is assigned a new value, not
    /// when an existing collection's items change.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register(
        nameof(Segments), typeof(IEnumerable), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Only ArchiveEventDescriptor items are used. The marker cache is keyed on this reference, so
    /// a new collection instance is what forces the markers to be rebuilt.
    /// </summary>
    public static readonly DependencyProperty EventsProperty = DependencyProperty.Register(
        nameof(Events), typeof(IEnumerable), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowEventsProperty = DependencyProperty.Register(
        nameof(ShowEvents), typeof(bool), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Written by click and marker seeks as well as by the host, and binds two-way. The cursor line
    /// is drawn only while this time falls inside the view.
    /// </summary>
    public static readonly DependencyProperty CursorUtcProperty = DependencyProperty.Register(
        nameof(CursorUtc), typeof(DateTimeOffset), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(DateTimeOffset.UtcNow,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The UtcNow default is evaluated once, when the property is registered, not for each control
    /// instance.
    /// </summary>
    public static readonly DependencyProperty ViewStartUtcProperty = DependencyProperty.Register(
        nameof(ViewStartUtc), typeof(DateTimeOffset), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(DateTimeOffset.UtcNow,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Wheel zooming keeps this between 10 minutes and 1 day, but a value set from outside is not
    /// clamped. ToX only guards against a zero duration.
    /// </summary>
    public static readonly DependencyProperty ViewDurationProperty = DependencyProperty.Register(
        nameof(ViewDuration), typeof(TimeSpan), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(TimeSpan.FromDays(1),
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The change callback starts or stops the loading animation timer, as well as requesting a
    /// redraw.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
        nameof(IsLoading), typeof(bool), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, LoadingStateChanged));

    /// <summary>
    /// LoadingFromUtc and LoadingToUtc are drawn only when LoadingRanges yields no
    /// ArchiveLoadingRange items, IsLoading is true, and To is after From.
    /// </summary>
    public static readonly DependencyProperty LoadingFromUtcProperty = DependencyProperty.Register(
        nameof(LoadingFromUtc), typeof(DateTimeOffset), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(DateTimeOffset.UtcNow, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LoadingToUtcProperty = DependencyProperty.Register(
        nameof(LoadingToUtc), typeof(DateTimeOffset), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(DateTimeOffset.UtcNow, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shares the change callback with IsLoading: any non-empty set of ranges keeps the shimmer
    /// animating even when IsLoading is false.
    /// </summary>
    public static readonly DependencyProperty LoadingRangesProperty = DependencyProperty.Register(
        nameof(LoadingRanges), typeof(IEnumerable), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, LoadingStateChanged));

    /// <summary>
    /// The selection is drawn only when both ends are set and the end lies after the start.
    /// </summary>
    public static readonly DependencyProperty SelectionStartUtcProperty = DependencyProperty.Register(
        nameof(SelectionStartUtc), typeof(DateTimeOffset?), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SelectionEndUtcProperty = DependencyProperty.Register(
        nameof(SelectionEndUtc), typeof(DateTimeOffset?), typeof(ArchiveTimelineControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Pointer-down position and ViewStartUtc captured at press. Each drag step is computed from
    /// these, not from the previous move, so rounding does not accumulate.
    /// </summary>
    private Point _dragOrigin;
    private DateTimeOffset _dragViewOrigin;
    private bool _pointerDown;
    /// <summary>
    /// Becomes true once horizontal movement reaches 4 px. It then decides whether release ends a
    /// pan or counts as a click seek.
    /// </summary>
    private bool _dragged;
    private readonly DispatcherTimer _loadingAnimationTimer;
    private readonly DispatcherTimer _eventDismissTimer;
    private readonly Image _previewImage;
    private readonly Canvas _previewArrowCanvas;
    private readonly Polygon _previewArrow;
    private readonly Canvas _previewOverlaySurface;
    private readonly FrameworkElement _previewContent;
    private readonly FrameworkElement _eventContent;
    private readonly TextBlock _eventHeading;
    private readonly TextBlock _eventTitle;
    private readonly TextBlock _eventTime;
    private readonly TextBlock _eventDoor;
    private readonly TextBlock _eventDescription;
    private readonly TranslateTransform _previewContentTransform;
    private PreviewOverlayAdorner? _previewAdorner;
    private AdornerLayer? _previewAdornerLayer;
    /// <summary>
    /// Minute, in UTC ticks, of the last PreviewRequested. long.MinValue means none, so the next
    /// hover always raises a request.
    /// </summary>
    private long _hoverMinuteTicks = long.MinValue;
    private Point _hoverPosition;
    private bool _hoverActive;
    /// <summary>
    /// True between a preview request and ShowPreview. While it is set, PositionPreview keeps the
    /// popup visible even if the old frame no longer lies under it.
    /// </summary>
    private bool _previewLoading;
    /// <summary>
    /// Timestamp of the frame currently shown, or null when no image is held.
    /// </summary>
    private DateTimeOffset? _previewTimestampUtc;
    /// <summary>
    /// Last descriptor written into the card. Its text is rebuilt only when Equals reports a
    /// different event.
    /// </summary>
    private ArchiveEventDescriptor? _hoveredEvent;
    /// <summary>
    /// Key of the marker cache: source reference, view start, duration, width and DPI scale. Width
    /// and DPI start at -1 so the first lookup cannot match.
    /// </summary>
    private IEnumerable? _eventMarkerCacheSource;
    private DateTimeOffset _eventMarkerCacheStartUtc;
    private TimeSpan _eventMarkerCacheDuration;
    private double _eventMarkerCacheWidth = -1;
    private double _eventMarkerCacheDpi = -1;
    private IReadOnlyList<VisibleEventMarker> _eventMarkerCache = [];

    public event EventHandler<ArchiveSeekEventArgs>? SeekRequested;
    public event EventHandler<ArchiveViewChangedEventArgs>? ViewChanged;
    public event EventHandler<ArchivePreviewRequestedEventArgs>? PreviewRequested;
    public event EventHandler? PreviewDismissed;

    /// <summary>
    /// Builds both popups once and wires mouse, load and unload handling. Only positions,
    /// visibility and texts change afterwards.
    /// </summary>
    public ArchiveTimelineControl()
    {
        // Image inside a frame; PreviewPopupWidth and PreviewPopupHeight are derived from these
        // sizes, so changing them changes the popup's placement above the band.
        _previewImage = new Image
        {
            Width = 178,
            Height = 100,
            Stretch = Stretch.UniformToFill,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false
        };
        var previewFrame = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(245, 12, 23, 32)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(43, 145, 206)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2),
            Effect = new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 3,
                Opacity = 0.55,
                Color = Colors.Black
            },
            IsHitTestVisible = false,
            Child = new StackPanel { Children = { _previewImage }, IsHitTestVisible = false }
        };
        // Downward triangle 14 wide and 8 high. PositionPreview moves it horizontally so its tip
        // sits over the frame's time.
        _previewArrow = new Polygon
        {
            Points = [new Point(0, 0), new Point(14, 0), new Point(7, 8)],
            Fill = new SolidColorBrush(Color.FromArgb(250, 12, 23, 32)),
            Stroke = new SolidColorBrush(Color.FromRgb(43, 145, 206)),
            StrokeThickness = 1,
            IsHitTestVisible = false
        };
        // The -1 top margin overlaps the frame's bottom border so the arrow joins the frame
        // without a gap.
        _previewArrowCanvas = new Canvas
        {
            Width = PreviewPopupWidth,
            Height = 8,
            Margin = new Thickness(0, -1, 0, 0),
            IsHitTestVisible = false,
            Children = { _previewArrow }
        };
        // Stays collapsed until PositionPreview finds a frame to show.
        _previewContent = new StackPanel
        {
            Width = PreviewPopupWidth,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Children = { previewFrame, _previewArrowCanvas }
        };
        // The popup is moved with a transform, not with Canvas coordinates. Its Y is set to -113
        // so it sits fully above the control.
        _previewContentTransform = new TranslateTransform();
        _previewContent.RenderTransform = _previewContentTransform;

        _eventTitle = CreateEventText(14, FontWeights.SemiBold, Color.FromRgb(235, 246, 241));
        _eventTime = CreateEventText(12.5, FontWeights.Bold, Color.FromRgb(91, 222, 154));
        _eventDoor = CreateEventText(11.5, FontWeights.Normal, Color.FromRgb(190, 207, 199));
        // The description gets 54 DIPs, compared with 34 for the other lines, so more of it wraps
        // before ellipsis trimming.
        _eventDescription = CreateEventText(11.5, FontWeights.Normal, Color.FromRgb(213, 226, 220), 54);
        var eventStack = new StackPanel();
        _eventHeading = new TextBlock
        {
            Text = "СОБЫТИЕ",
            Foreground = new SolidColorBrush(Color.FromRgb(65, 205, 130)),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 5)
        };
        eventStack.Children.Add(_eventHeading);
        eventStack.Children.Add(_eventTitle);
        eventStack.Children.Add(_eventTime);
        eventStack.Children.Add(_eventDoor);
        eventStack.Children.Add(_eventDescription);
        // 180 ms grace period before hiding the card. It lets the pointer travel from a marker
        // into the card, whose MouseEnter stops the timer.
        _eventDismissTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _eventDismissTimer.Tick += (_, _) =>
        {
            _eventDismissTimer.Stop();
            HideEventDetails();
        };
        // Unlike the preview, the card is hit-testable, which is what lets its MouseEnter and
        // MouseLeave keep it open or schedule its dismissal.
        _eventContent = new Border
        {
            Width = EventPopupWidth,
            MinHeight = EventPopupHeight,
            Background = new SolidColorBrush(Color.FromArgb(248, 11, 25, 31)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(38, 177, 105)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(11, 9, 11, 9),
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 3,
                Opacity = 0.58,
                Color = Colors.Black
            },
            IsHitTestVisible = true,
            UseLayoutRounding = true,
            SnapsToDevicePixels = true,
            Visibility = Visibility.Collapsed,
            Child = eventStack
        };
        TextOptions.SetTextFormattingMode(_eventContent, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(_eventContent, TextRenderingMode.ClearType);
        _eventContent.MouseEnter += (_, _) => _eventDismissTimer.Stop();
        _eventContent.MouseLeave += (_, _) => ScheduleEventDismiss();
        _eventContent.RenderTransform = new TranslateTransform();

        // A null background leaves the canvas itself hit-transparent in empty areas, so only the
        // card catches the mouse there.
        _previewOverlaySurface = new Canvas
        {
            Background = null,
            IsHitTestVisible = true,
            ClipToBounds = false
        };
        _previewOverlaySurface.Children.Add(_previewContent);
        _previewOverlaySurface.Children.Add(_eventContent);

        // Ticks every 45 ms only to redraw. The shimmer position is computed from the wall clock
        // in OnRender, so a late tick shifts no timing.
        _loadingAnimationTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(45)
        };
        _loadingAnimationTimer.Tick += (_, _) => InvalidateVisual();
        // The adorner layer exists only once the control is in a visual tree, so the overlay is
        // attached here and not in the constructor.
        Loaded += (_, _) =>
        {
            EnsurePreviewAdorner();
            UpdateLoadingAnimation();
        };
        // Both timers stop on unload. A second handler removes the adorner, and Loaded adds it
        // again if the control returns.
        Unloaded += (_, _) =>
        {
            _loadingAnimationTimer.Stop();
            _eventDismissTimer.Stop();
        };
        Unloaded += (_, _) => DetachPreviewAdorner();
        Cursor = Cursors.Hand;
        ClipToBounds = true;

        // A press on an event marker seeks to that event at once; any other press starts a
        // possible pan.
        MouseLeftButtonDown += (_, e) =>
        {
            var eventPoint = e.GetPosition(this);
            if (HitTestArchiveEvent(eventPoint) is { } eventHit)
            {
                DismissPreview();
                HideEventDetails();
                var sourceEvent = eventHit.Event;
                // Seeks are never made past the current time. An event stamped in the future moves
                // the cursor to now.
                var requested = sourceEvent.TimestampUtc > DateTimeOffset.UtcNow
                    ? DateTimeOffset.UtcNow
                    : sourceEvent.TimestampUtc;
                CursorUtc = requested;
                SeekRequested?.Invoke(this, new ArchiveSeekEventArgs(requested));
                e.Handled = true;
                return;
            }

            DismissPreview();
            _pointerDown = true;
            _dragged = false;
            _dragOrigin = eventPoint;
            _dragViewOrigin = ViewStartUtc;
            // Capturing the mouse lets move and release events arrive even when the pointer leaves
            // the control during a drag.
            CaptureMouse();
            e.Handled = true;
        };
        // Without a held drag, the pointer is treated as hovering: event markers take priority,
        // and the preview is updated only when no marker is hit.
        MouseMove += (_, e) =>
        {
            if (!_pointerDown || e.LeftButton != MouseButtonState.Pressed || ActualWidth <= 0)
            {
                var position = e.GetPosition(this);
                if (!UpdateEventHover(position))
                {
                    UpdatePreviewHover(position);
                }

                return;
            }

            var current = e.GetPosition(this);
            var delta = current - _dragOrigin;
            // Under 4 px of horizontal travel the press still counts as a click. Once passed, the
            // threshold no longer applies for this press.
            if (!_dragged && Math.Abs(delta.X) < 4) return;
            _dragged = true;
            Cursor = Cursors.SizeWE;
            // Content follows the pointer. With a 1 h view, 600 px width and 60 px moved right,
            // the view start moves back 3600 s × 60 / 600 = 6 minutes.
            ViewStartUtc = _dragViewOrigin - TimeSpan.FromTicks((long)(ViewDuration.Ticks * delta.X / ActualWidth));
            // The false flag marks a pan still in progress; release raises the same event with
            // true.
            ViewChanged?.Invoke(this, new ArchiveViewChangedEventArgs(ViewStartUtc, ViewDuration, false));
            e.Handled = true;
        };
        // A release counts only if this control saw the press. A pan reports its final view; a
        // click without dragging seeks to the time under the pointer.
        MouseLeftButtonUp += (_, e) =>
        {
            if (!_pointerDown) return;
            _pointerDown = false;
            ReleaseMouseCapture();
            Cursor = Cursors.Hand;
            if (_dragged)
            {
                ViewChanged?.Invoke(this, new ArchiveViewChangedEventArgs(ViewStartUtc, ViewDuration, true));
            }
            else if (ActualWidth > 0)
            {
                // Clicking at x 150 of 600 in a view from 12:00 lasting 2 h gives ratio 0.25, so
                // the seek goes to 12:30, capped at now.
                var ratio = Math.Clamp(e.GetPosition(this).X / ActualWidth, 0, 1);
                var requested = ViewStartUtc + TimeSpan.FromTicks((long)(ViewDuration.Ticks * ratio));
                if (requested > DateTimeOffset.UtcNow) requested = DateTimeOffset.UtcNow;
                CursorUtc = requested;
                SeekRequested?.Invoke(this, new ArchiveSeekEventArgs(requested));
            }

            e.Handled = true;
        };
        // Capture can be lost without a button release. This clears the press so later moves are
        // treated as hovering again.
        LostMouseCapture += (_, _) =>
        {
            _pointerDown = false;
            Cursor = Cursors.Hand;
        };
        // The preview closes at once, but the card only schedules its dismissal, since the pointer
        // may be on its way into the card.
        MouseLeave += (_, _) =>
        {
            DismissPreview();
            ScheduleEventDismiss();
        };
        MouseWheel += (_, e) =>
        {
            DismissPreview();
            HideEventDetails();
            if (ActualWidth <= 0) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Shift turns the wheel into a pan by 12% of the visible duration; wheel up moves
                // toward earlier times.
                ViewStartUtc += TimeSpan.FromTicks((long)(ViewDuration.Ticks * (e.Delta > 0 ? -0.12 : 0.12)));
            }
            else
            {
                // Zooming halves or doubles the duration within 10 min to 1 day and keeps the time
                // under the pointer fixed. Example: a view from 12:00 lasting 2 h with the pointer
                // at 0.25 gives an anchor of 12:30; zooming in gives 1 h starting 12:15, so 12:30
                // stays at 25%.
                var ratio = Math.Clamp(e.GetPosition(this).X / ActualWidth, 0, 1);
                var currentDuration = ViewDuration;
                var newDuration = TimeSpan.FromTicks(Math.Clamp(
                    e.Delta > 0 ? currentDuration.Ticks / 2 : currentDuration.Ticks * 2,
                    TimeSpan.FromMinutes(10).Ticks,
                    TimeSpan.FromDays(1).Ticks));
                var anchor = ViewStartUtc + TimeSpan.FromTicks((long)(currentDuration.Ticks * ratio));
                // The duration must be set first: the new start is computed from the new duration
                // and the old anchor.
                ViewDuration = newDuration;
                ViewStartUtc = anchor - TimeSpan.FromTicks((long)(newDuration.Ticks * ratio));
            }

            ViewChanged?.Invoke(this, new ArchiveViewChangedEventArgs(ViewStartUtc, ViewDuration, true));
            e.Handled = true;
        };
    }

    /// <summary>
    /// These wrappers only forward to the dependency properties; bindings and styles bypass them,
    /// so no logic belongs in them.
    /// </summary>
    public IEnumerable? Segments
    {
        get => (IEnumerable?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public IEnumerable? Events
    {
        get => (IEnumerable?)GetValue(EventsProperty);
        set => SetValue(EventsProperty, value);
    }

    public bool ShowEvents
    {
        get => (bool)GetValue(ShowEventsProperty);
        set => SetValue(ShowEventsProperty, value);
    }

    public DateTimeOffset CursorUtc
    {
        get => (DateTimeOffset)GetValue(CursorUtcProperty);
        set => SetValue(CursorUtcProperty, value);
    }

    public DateTimeOffset ViewStartUtc
    {
        get => (DateTimeOffset)GetValue(ViewStartUtcProperty);
        set => SetValue(ViewStartUtcProperty, value);
    }

    public TimeSpan ViewDuration
    {
        get => (TimeSpan)GetValue(ViewDurationProperty);
        set => SetValue(ViewDurationProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public DateTimeOffset LoadingFromUtc
    {
        get => (DateTimeOffset)GetValue(LoadingFromUtcProperty);
        set => SetValue(LoadingFromUtcProperty, value);
    }

    public DateTimeOffset LoadingToUtc
    {
        get => (DateTimeOffset)GetValue(LoadingToUtcProperty);
        set => SetValue(LoadingToUtcProperty, value);
    }

    public IEnumerable? LoadingRanges
    {
        get => (IEnumerable?)GetValue(LoadingRangesProperty);
        set => SetValue(LoadingRangesProperty, value);
    }

    public DateTimeOffset? SelectionStartUtc
    {
        get => (DateTimeOffset?)GetValue(SelectionStartUtcProperty);
        set => SetValue(SelectionStartUtcProperty, value);
    }

    public DateTimeOffset? SelectionEndUtc
    {
        get => (DateTimeOffset?)GetValue(SelectionEndUtcProperty);
        set => SetValue(SelectionEndUtcProperty, value);
    }

    /// <summary>
    /// Host reply to PreviewRequested. The popup is placed at the live hover position if the
    /// pointer is still hovering, otherwise at anchorX.
    /// </summary>
    public void ShowPreview(BitmapSource image, DateTimeOffset timestampUtc, double anchorX)
    {
        _previewImage.Source = image;
        _previewLoading = false;
        _previewTimestampUtc = timestampUtc.ToUniversalTime();
        var cursorPosition = _hoverActive ? _hoverPosition : new Point(anchorX, 0);
        PositionPreview(cursorPosition, _previewTimestampUtc.Value);
    }

    /// <summary>
    /// Centres the popup on the pointer and clamps it to 2 … width−186. If the frame's time falls
    /// outside the popup minus an 8 px margin, the popup is hidden unless a new frame is loading.
    /// Example: width 800 and pointer at 100 give left 8, so the frame's x must lie between 16 and
    /// 184.
    /// </summary>
    private void PositionPreview(Point cursor, DateTimeOffset frameTimestampUtc)
    {
        var left = Math.Clamp(cursor.X - PreviewPopupWidth / 2, 2,
            Math.Max(2, ActualWidth - PreviewPopupWidth - 2));
        var frameX = ToX(frameTimestampUtc, Math.Max(1, ActualWidth));
        if (!_previewLoading && (frameX < left + 8 || frameX > left + PreviewPopupWidth - 8))
        {
            _previewContent.Visibility = Visibility.Collapsed;
            return;
        }

        _previewContentTransform.X = left;
        _previewContentTransform.Y = -PreviewPopupHeight;
        // Puts the arrow tip over the frame's x (7 is half the arrow's width), clamped so it stays
        // within the frame's 184 px width.
        Canvas.SetLeft(_previewArrow, Math.Clamp(frameX - left - 7, 2, PreviewPopupWidth - 16));
        _previewContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Drops the image and timestamp. A later hover shows nothing until ShowPreview supplies a new
    /// frame.
    /// </summary>
    public void HidePreview()
    {
        _previewContent.Visibility = Visibility.Collapsed;
        _previewImage.Source = null;
        _previewLoading = false;
        _previewTimestampUtc = null;
    }

    /// <summary>
    /// Only the record band (y 10 to 28) triggers previews. Leaving it, hovering a future time, or
    /// hovering far from any segment dismisses the preview.
    /// </summary>
    private void UpdatePreviewHover(Point position)
    {
        if (Segments is null || ActualWidth <= 0 || position.X < 0 || position.X > ActualWidth
            || position.Y < EventMarkerHeight || position.Y > RecordBandHeight + EventMarkerHeight)
        {
            DismissPreview();
            return;
        }

        _hoverActive = true;
        _hoverPosition = position;
        var ratio = Math.Clamp(position.X / ActualWidth, 0, 1);
        var hovered = ViewStartUtc + TimeSpan.FromTicks((long)(ViewDuration.Ticks * ratio));
        if (hovered > DateTimeOffset.UtcNow)
        {
            DismissPreview();
            return;
        }

        var target = ResolvePreviewTarget(hovered, position.X);
        if (target is null)
        {
            DismissPreview();
            return;
        }

        // Inside a segment the time is rounded to the nearest minute. A time snapped to a segment
        // edge is kept exactly, so it stays within the recording.
        var requested = target.Value == hovered ? RoundToNearestPreviewMinute(target.Value) : target.Value;
        // A request is raised only when the hovered minute changes. Moving within the same minute
        // just repositions the frame already shown.
        var minuteTicks = requested.UtcTicks - requested.UtcTicks % TimeSpan.TicksPerMinute;
        if (_hoverMinuteTicks != minuteTicks)
        {
            _hoverMinuteTicks = minuteTicks;
            _previewLoading = true;
            PreviewRequested?.Invoke(this, new ArchivePreviewRequestedEventArgs(requested, position.X));
        }

        // While hovering continues, an already received frame follows the pointer, or hides once
        // the pointer moves too far from its time.
        if (_previewTimestampUtc is { } timestamp)
        {
            PositionPreview(position, timestamp);
        }
    }

    /// <summary>
    /// Returns true when the pointer is on a marker, which suppresses the preview. Otherwise it
    /// schedules the card's dismissal and returns false.
    /// </summary>
    private bool UpdateEventHover(Point position)
    {
        if (HitTestArchiveEvent(position) is not { } eventHit)
        {
            ScheduleEventDismiss();
            return false;
        }

        var descriptor = eventHit.Event;

        _eventDismissTimer.Stop();
        DismissPreview();
        Cursor = Cursors.Hand;
        // For a cluster the heading shows how many events it holds; for a single event it shows
        // the plain label.
        _eventHeading.Text = eventHit.ClusterSize > 1
            ? $"СОБЫТИЙ В ГРУППЕ: {eventHit.ClusterSize}"
            : "СОБЫТИЕ";
        if (!Equals(_hoveredEvent, descriptor))
        {
            _hoveredEvent = descriptor;
            _eventTitle.Text = string.IsNullOrWhiteSpace(descriptor.Title)
                ? "Событие контроля доступа"
                : descriptor.Title;
            // The time is shown in the fixed device offset with milliseconds, using invariant
            // formatting.
            _eventTime.Text = descriptor.TimestampUtc.ToOffset(DeviceOffset)
                .ToString("dd.MM.yyyy  HH:mm:ss.fff", CultureInfo.InvariantCulture);
            _eventDoor.Text = "Дверь: " + ValueOrDash(descriptor.DoorName);
            _eventDescription.Text = "Описание: " + ValueOrDash(descriptor.Description);
        }

        // The card is centred on the event's x, clamped inside the control, then snapped to whole
        // physical pixels so its text renders sharply. At DPI scale 1.25, 100.3 becomes
        // round(125.375) / 1.25 = 100.
        var anchorX = Math.Clamp(
            ToX(descriptor.TimestampUtc, Math.Max(1, ActualWidth)) - EventPopupWidth / 2,
            2, Math.Max(2, ActualWidth - EventPopupWidth - 2));
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        anchorX = Math.Round(anchorX * dpi) / dpi;
        if (_eventContent.RenderTransform is TranslateTransform transform)
        {
            transform.X = anchorX;
            // Lifted by its design height plus 4 px, so the card floats above the timeline's top
            // edge.
            transform.Y = -EventPopupHeight - 4;
        }

        _eventContent.Visibility = Visibility.Visible;
        return true;
    }

    /// <summary>
    /// Hits only in the marker strip (y 0 to 12) within 7 px of a marker's x. Among all events of
    /// the hit markers, it returns the one whose timestamp is nearest the time under the pointer.
    /// OrderBy is stable, so equal times fall back to the closer marker. ClusterSize counts the
    /// events of the marker the hit came from.
    /// </summary>
    private ArchiveEventHit? HitTestArchiveEvent(Point position)
    {
        const double RequiredHitRadius = 7;
        if (!ShowEvents || Events is null || ActualWidth <= 0
            || position.X < 0 || position.X > ActualWidth || position.Y < 0 || position.Y > EventMarkerHeight + 2)
        {
            return null;
        }

        var requestedUtc = ViewStartUtc + TimeSpan.FromTicks((long)(ViewDuration.Ticks * position.X / ActualWidth));
        return BuildVisibleEventMarkers(ActualWidth)
            .Select(item => (Marker: item, PixelDistance: Math.Abs(item.X - position.X)))
            .Where(item => item.PixelDistance <= RequiredHitRadius)
            .OrderBy(item => item.PixelDistance)
            .SelectMany(item =>
            {
                var events = item.Marker.Points.SelectMany(point => point.Events).ToArray();
                return events.Select(archiveEvent => new ArchiveEventHit(archiveEvent, events.Length));
            })
            .OrderBy(item =>
            {
                return Math.Abs((item.Event.TimestampUtc - requestedUtc).Ticks);
            })
            .FirstOrDefault();
    }

    /// <summary>
    /// The cursor is reset only when no press is in progress, so an active pan keeps its resize
    /// cursor.
    /// </summary>
    private void HideEventDetails()
    {
        _eventDismissTimer.Stop();
        _hoveredEvent = null;
        _eventContent.Visibility = Visibility.Collapsed;
        if (!_pointerDown) Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Does nothing when the card is hidden. Stop then Start restarts the full 180 ms interval on
    /// each call.
    /// </summary>
    private void ScheduleEventDismiss()
    {
        if (_eventContent.Visibility != Visibility.Visible) return;
        _eventDismissTimer.Stop();
        _eventDismissTimer.Start();
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is blank, or an em dash when both
    /// are blank.
    /// </summary>
    private static string ValueOrDash(string? value, string? fallback = null)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.IsNullOrWhiteSpace(fallback) ? "—" : fallback
            : value.Trim();
    }

    /// <summary>
    /// Returns the hovered time if some segment covers it (start inclusive, end exclusive).
    /// Otherwise it picks the closest past segment edge: the start of a later segment, or the last
    /// tick before the end of an earlier one. That edge is accepted only within 84 px of the
    /// pointer.
    /// </summary>
    private DateTimeOffset? ResolvePreviewTarget(DateTimeOffset requestedUtc, double cursorX)
    {
        var segments = Segments?.OfType<ArchiveSegmentDescriptor>().ToArray() ?? [];
        if (segments.Length == 0) return null;

        foreach (var segment in segments)
        {
            if (requestedUtc >= segment.StartUtc && requestedUtc < segment.EndUtc) return requestedUtc;
        }

        DateTimeOffset? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var segment in segments)
        {
            var candidate = requestedUtc < segment.StartUtc
                ? segment.StartUtc
                : segment.EndUtc.AddTicks(-1);
            if (candidate > DateTimeOffset.UtcNow) continue;

            var distance = Math.Abs(ToX(candidate, ActualWidth) - cursorX);
            if (distance >= nearestDistance) continue;
            nearest = candidate;
            nearestDistance = distance;
        }

        // If no edge qualifies, nearestDistance stays at MaxValue and null is returned.
        return nearestDistance <= 84 ? nearest : null;
    }

    /// <summary>
    /// Rounds to the nearest minute, with 30 seconds rounding up: 12:04:40 becomes 12:05:00. If the
    /// rounded minute would be later than now, the unrounded UTC instant is returned instead.
    /// </summary>
    private static DateTimeOffset RoundToNearestPreviewMinute(DateTimeOffset value)
    {
        var universal = value.ToUniversalTime();
        var lower = universal.UtcTicks - universal.UtcTicks % TimeSpan.TicksPerMinute;
        if (universal.UtcTicks - lower >= TimeSpan.FromSeconds(30).Ticks) lower += TimeSpan.TicksPerMinute;
        return lower <= DateTimeOffset.UtcNow.UtcTicks
            ? new DateTimeOffset(lower, TimeSpan.Zero)
            : universal;
    }

    /// <summary>
    /// Clearing the stored minute makes the next hover request a frame again. PreviewDismissed is
    /// raised on every call, even when nothing was shown.
    /// </summary>
    private void DismissPreview()
    {
        _hoverMinuteTicks = long.MinValue;
        _hoverActive = false;
        HidePreview();
        PreviewDismissed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Safe to call repeatedly. Without an adorner layer nothing is attached. A surface still
    /// parented by an earlier adorner is detached first, since a WPF visual can have only one
    /// parent.
    /// </summary>
    private void EnsurePreviewAdorner()
    {
        if (_previewAdorner is not null)
        {
            return;
        }

        var layer = AdornerLayer.GetAdornerLayer(this);
        if (layer is null)
        {
            return;
        }

        if (VisualTreeHelper.GetParent(_previewOverlaySurface) is PreviewOverlayAdorner existing)
        {
            existing.DetachOverlay();
        }

        _previewAdorner = new PreviewOverlayAdorner(this, _previewOverlaySurface);
        _previewAdornerLayer = layer;
        layer.Add(_previewAdorner);
    }

    /// <summary>
    /// Hides the preview first. The adorner is then removed from the layer it was added to, not
    /// from a freshly looked-up one.
    /// </summary>
    private void DetachPreviewAdorner()
    {
        HidePreview();
        if (_previewAdorner is null)
        {
            return;
        }

        _previewAdornerLayer?.Remove(_previewAdorner);
        _previewAdorner.DetachOverlay();
        _previewAdorner = null;
        _previewAdornerLayer = null;
    }

    /// <summary>
    /// Each line wraps and is trimmed with an ellipsis once it reaches maxHeight.
    /// </summary>
    private static TextBlock CreateEventText(
        double fontSize,
        FontWeight weight,
        Color color,
        double maxHeight = 34)
    {
        return new TextBlock
        {
            FontSize = fontSize,
            FontWeight = weight,
            Foreground = new SolidColorBrush(color),
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = maxHeight,
            Margin = new Thickness(0, 1, 0, 1)
        };
    }

    /// <summary>
    /// Drawing order sets the layering: background, band, segments, loading shimmer, event markers,
    /// selection, ticks and labels, then the cursor line on top.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = Math.Max(1, ActualWidth);
        var height = Math.Max(1, ActualHeight);

        // The light background starts below the marker strip, so the triangles sit on the
        // control's own background.
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xEC, 0xF1, 0xF5)), null,
            new Rect(0, EventMarkerHeight, width, Math.Max(0, height - EventMarkerHeight)));
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xC5, 0xCF, 0xD8)), null,
            new Rect(0, EventMarkerHeight, width, RecordBandHeight));

        if (Segments is not null)
        {
            foreach (var segment in Segments.OfType<ArchiveSegmentDescriptor>())
            {
                var left = ToX(segment.StartUtc, width);
                var right = ToX(segment.EndUtc, width);
                // Segments wholly outside the view are skipped; others are clipped to the control
                // and drawn at least 1 px wide, so very short recordings stay visible.
                if (right <= 0 || left >= width) continue;
                // Event, motion and alarm records, matched case-insensitively, use the red pair of
                // colours; every other type uses the blue pair.
                var isEvent = segment.RecordType.Equals("event", StringComparison.OrdinalIgnoreCase)
                              || segment.RecordType.Equals("motion", StringComparison.OrdinalIgnoreCase)
                              || segment.RecordType.Equals("alarm", StringComparison.OrdinalIgnoreCase);
                var visualLeft = Math.Max(0, left);
                var visualRight = Math.Min(width, right);
                var visualWidth = Math.Max(1, visualRight - visualLeft);
                var firstColor = isEvent
                    ? Color.FromArgb(0xD2, 0xDE, 0x68, 0x73)
                    : Color.FromArgb(0xDC, 0x38, 0x86, 0xC2);
                var secondColor = isEvent
                    ? Color.FromArgb(0xE1, 0xB8, 0x38, 0x46)
                    : Color.FromArgb(0xEB, 0x18, 0x56, 0x97);
                // Two stacked stripes, at y 11.5–19 and 19–26.5, fill most of the band.
                dc.DrawRectangle(new SolidColorBrush(firstColor), null,
                    new Rect(visualLeft, EventMarkerHeight + 1.5, visualWidth, 7.5));
                dc.DrawRectangle(new SolidColorBrush(secondColor), null,
                    new Rect(visualLeft, EventMarkerHeight + 9, visualWidth, 7.5));
            }
        }

        // Explicit ranges take precedence; the From/To pair is used only when no ranges are given.
        var loadingRanges = LoadingRanges?.OfType<ArchiveLoadingRange>().ToArray() ?? [];
        if (loadingRanges.Length == 0 && IsLoading && LoadingToUtc > LoadingFromUtc)
        {
            loadingRanges = [new ArchiveLoadingRange(LoadingFromUtc, LoadingToUtc)];
        }

        foreach (var range in loadingRanges)
        {
            var left = Math.Max(0, ToX(range.StartUtc, width));
            var right = Math.Min(width, ToX(range.EndUtc, width));
            if (right <= left) continue;

            var rect = new Rect(left, EventMarkerHeight, right - left, RecordBandHeight);
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(0x96, 0x45, 0x5B, 0x6C)),
                null,
                rect);

            // A 900 ms cycle from the wall clock moves the highlight from just left of the range
            // to just right of it. A 200 px range gives shimmer width 44 and travel 288; at phase
            // 0.5 the shimmer starts at left + 100.
            var phase = (DateTime.UtcNow.TimeOfDay.TotalMilliseconds % 900) / 900;
            var shimmerWidth = Math.Clamp(rect.Width * 0.22, 24, 90);
            var shimmerX = rect.Left - shimmerWidth + (rect.Width + shimmerWidth * 2) * phase;
            var shimmerBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 0x68, 0xCC, 0xFF), 0),
                    new GradientStop(Color.FromArgb(0xDC, 0x68, 0xCC, 0xFF), 0.5),
                    new GradientStop(Color.FromArgb(0, 0x68, 0xCC, 0xFF), 1)
                }
            };
            // Clipping keeps the shimmer's entry and exit inside the loading rectangle.
            dc.PushClip(new RectangleGeometry(rect));
            dc.DrawRectangle(shimmerBrush, null,
                new Rect(shimmerX, EventMarkerHeight, shimmerWidth, RecordBandHeight));
            dc.Pop();
        }

        if (ShowEvents && Events is not null)
        {
            // Every grouped pixel point gets a vertical line in the band, coloured by its own
            // event type. Each cluster gets one triangle at its representative's x, coloured by
            // the representative's type.
            foreach (var marker in BuildVisibleEventMarkers(width))
            {
                foreach (var point in marker.Points)
                {
                    var markerPalette = ResolveEventMarkerPalette(point.Event.Type);
                    dc.DrawLine(
                        markerPalette.LinePen,
                        new Point(point.X, EventMarkerHeight + 1),
                        new Point(point.X, EventMarkerHeight + RecordBandHeight - 1));
                }

                var eventX = marker.X;
                var palette = ResolveEventMarkerPalette(marker.Event.Type);
                // Downward triangle 11 DIPs wide, from y 0.75 to its tip at y 9.75, just above the
                // band.
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(
                        new Point(eventX - EventTriangleHalfWidth, EventMarkerHeight - 9.25),
                        isFilled: true,
                        isClosed: true);
                    context.LineTo(new Point(eventX + EventTriangleHalfWidth, EventMarkerHeight - 9.25), isStroked: true, isSmoothJoin: false);
                    context.LineTo(new Point(eventX, EventMarkerHeight - 0.25), isStroked: true, isSmoothJoin: false);
                }
                geometry.Freeze();
                dc.DrawGeometry(palette.Fill, EventMarkerOutline, geometry);
            }
        }

        if (SelectionStartUtc is { } selectionStart && SelectionEndUtc is { } selectionEnd && selectionEnd > selectionStart)
        {
            var left = Math.Max(0, ToX(selectionStart, width));
            var right = Math.Min(width, ToX(selectionEnd, width));
            if (right > left)
            {
                var selectionFill = new SolidColorBrush(Color.FromArgb(0x34, 0x00, 0x95, 0xDE));
                var selectionPen = new Pen(new SolidColorBrush(Color.FromArgb(0xEB, 0x00, 0x82, 0xCC)), 1.5);
                dc.DrawRectangle(selectionFill, selectionPen, new Rect(left, 0.75, right - left, Math.Max(1, height - 1.5)));
                var edgePen = new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x67, 0xAE)), 2);
                dc.DrawLine(edgePen, new Point(left, 0), new Point(left, height));
                dc.DrawLine(edgePen, new Point(right, 0), new Point(right, height));
            }
        }

        // Aims for about one major tick per 72 px. With a 24 h view and width 1000, the target is
        // 1440 / 13.9 ≈ 103.7, so the step is 120 min and minor ticks fall every 30 min.
        var targetStepMinutes = ViewDuration.TotalMinutes / Math.Max(2, width / 72);
        var stepMinutes = new[] { 5, 10, 15, 30, 60, 120, 180, 360 }
            .FirstOrDefault(x => x >= targetStepMinutes);
        // FirstOrDefault yields 0 when no step is large enough, which is replaced by the largest
        // step.
        if (stepMinutes == 0) stepMinutes = 360;
        var minimumLabelPitch = 5;
        // Minor ticks fall every minute when there are more than 20 px per minute (width × 5 /
        // minutes > 100); otherwise they fall at a quarter or third of the major step.
        var smallStep = width * minimumLabelPitch / Math.Max(1, ViewDuration.TotalMinutes) > 100
            ? 1
            : stepMinutes >= 60 ? Math.Max(15, stepMinutes / 4) : Math.Max(5, stepMinutes / 3);
        // Ticks are aligned in device time: the first tick is the view start's minute of the day,
        // rounded up to a multiple of the minor step.
        var deviceViewStart = ViewStartUtc.ToOffset(DeviceOffset);
        var firstMinute = Math.Ceiling(deviceViewStart.TimeOfDay.TotalMinutes / smallStep) * smallStep;
        var firstTick = new DateTimeOffset(
            deviceViewStart.Date + TimeSpan.FromMinutes(firstMinute),
            DeviceOffset).ToUniversalTime();
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x36, 0x56, 0x78)), 1);
        for (var tick = firstTick; tick <= ViewStartUtc + ViewDuration; tick += TimeSpan.FromMinutes(smallStep))
        {
            var x = ToX(tick, width);
            var deviceTick = tick.ToOffset(DeviceOffset);
            // Minutes since the epoch, in device time. A tick is major when that count is a
            // multiple of the major step, so majors fall on round device-clock times.
            var elapsedMinutes = (deviceTick.Date - DateTime.UnixEpoch.Date).TotalMinutes + deviceTick.TimeOfDay.TotalMinutes;
            var major = Math.Abs(elapsedMinutes % stepMinutes) < 0.01;
            dc.DrawLine(pen, new Point(x, 29), new Point(x, major ? 39 : 34));
            if (!major) continue;
            // On the hour the label shows the hour in bold; otherwise it shows the minutes. Labels
            // are clamped so they never spill past either edge.
            var minuteLabel = deviceTick.Minute == 0 ? deviceTick.ToString("HH", CultureInfo.InvariantCulture) : deviceTick.ToString("mm", CultureInfo.InvariantCulture);
            var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, deviceTick.Minute == 0 ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            var text = new FormattedText(minuteLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, deviceTick.Minute == 0 ? 10 : 9,
                new SolidColorBrush(Color.FromRgb(0x23, 0x33, 0x43)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(Math.Clamp(x - text.Width / 2, 0, Math.Max(0, width - text.Width)), 36));
        }

        // The cursor line is drawn only when the cursor time lies within the visible range.
        var cursorX = ToX(CursorUtc, width);
        if (cursorX >= 0 && cursorX <= double.MaxValue && cursorX <= width)
        {
            var cursorBrush = new SolidColorBrush(Color.FromRgb(0x08, 0x58, 0xAA));
            dc.DrawLine(new Pen(cursorBrush, 2), new Point(cursorX, 0), new Point(cursorX, height));
        }
    }

    /// <summary>
    /// Linear map of time to DIPs, where a time before the view gives a negative x. Example: a view
    /// from 12:00 lasting 1 h at width 600 puts 12:15 at 150. Max(1, …) guards against a zero
    /// duration.
    /// </summary>
    private double ToX(DateTimeOffset value, double width)
    {
        return (double)(value.ToUniversalTime() - ViewStartUtc.ToUniversalTime()).Ticks /
               Math.Max(1, ViewDuration.Ticks) * width;
    }

    /// <summary>
    /// Events landing on the same physical pixel. Events holds them ordered by time; Event is the
    /// first one in input order.
    /// </summary>
    private sealed record VisibleEventPoint(ArchiveEventDescriptor Event, double X, IReadOnlyList<ArchiveEventDescriptor> Events);

    /// <summary>
    /// A cluster of pixel points drawn as one triangle. Event and X come from the representative
    /// point chosen by CreateEventMarker.
    /// </summary>
    private sealed record VisibleEventMarker(
        ArchiveEventDescriptor Event,
        double X,
        IReadOnlyList<VisibleEventPoint> Points);

    private sealed record ArchiveEventHit(ArchiveEventDescriptor Event, int ClusterSize);

    /// <summary>
    /// Cached while the source reference, view, width and DPI scale are unchanged. Otherwise events
    /// in view are snapped to physical pixels, grouped per pixel, and placed at the pixel centre in
    /// DIPs. At scale 1.5, x 100.2 maps to pixel 150, so X = 150.5 / 1.5 ≈ 100.33.
    /// </summary>
    private IReadOnlyList<VisibleEventMarker> BuildVisibleEventMarkers(double width)
    {
        if (Events is null || width <= 0)
        {
            return [];
        }

        var pixelsPerDip = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (ReferenceEquals(_eventMarkerCacheSource, Events)
            && _eventMarkerCacheStartUtc == ViewStartUtc
            && _eventMarkerCacheDuration == ViewDuration
            && Math.Abs(_eventMarkerCacheWidth - width) < 0.01
            && Math.Abs(_eventMarkerCacheDpi - pixelsPerDip) < 0.001)
        {
            return _eventMarkerCache;
        }

        var viewEndUtc = ViewStartUtc + ViewDuration;
        var points = Events.OfType<ArchiveEventDescriptor>()
            .Where(item => item.TimestampUtc >= ViewStartUtc && item.TimestampUtc <= viewEndUtc)
            .Select(item => new
            {
                Event = item,
                PhysicalPixel = (int)Math.Round(ToX(item.TimestampUtc, width) * pixelsPerDip)
            })
            .Where(item => item.PhysicalPixel >= 0 && item.PhysicalPixel <= Math.Ceiling(width * pixelsPerDip))
            .GroupBy(item => item.PhysicalPixel)
            .Select(group => new VisibleEventPoint(
                group.First().Event,
                (group.Key + 0.5) / pixelsPerDip,
                group.Select(item => item.Event).OrderBy(item => item.TimestampUtc).ToArray()))
            .OrderBy(item => item.X)
            .ToArray();
        if (points.Length == 0)
        {
            CacheVisibleEventMarkers(Events, width, pixelsPerDip, Array.Empty<VisibleEventMarker>());
            return [];
        }

        // Greedy sweep in x order: a new cluster starts when a point is at least 14 DIPs from the
        // first point of the current cluster.
        var requiredSpacing = EventTriangleHalfWidth * 2 + EventTriangleMinimumGap;
        var result = new List<VisibleEventMarker>();
        var current = new List<VisibleEventPoint>();
        foreach (var point in points)
        {
            if (current.Count > 0 && point.X - current[0].X >= requiredSpacing)
            {
                AddEventMarkerCluster(result, current, requiredSpacing);
                current = [];
            }

            current.Add(point);
        }

        if (current.Count > 0)
        {
            AddEventMarkerCluster(result, current, requiredSpacing);
        }

        CacheVisibleEventMarkers(Events, width, pixelsPerDip, result);
        return result;
    }

    /// <summary>
    /// Because a cluster's x is its representative, a new cluster can still land within 14 DIPs of
    /// the previous marker. It then absorbs that marker's points, placed in front to keep x order,
    /// and the check repeats against the marker before it.
    /// </summary>
    private static void AddEventMarkerCluster(
        List<VisibleEventMarker> target,
        IReadOnlyList<VisibleEventPoint> points,
        double requiredSpacing)
    {
        var clusterPoints = points.ToList();
        while (target.Count > 0)
        {
            var candidate = CreateEventMarker(clusterPoints);
            if (candidate.X - target[^1].X >= requiredSpacing)
            {
                break;
            }

            clusterPoints.InsertRange(0, target[^1].Points);
            target.RemoveAt(target.Count - 1);
        }

        target.Add(CreateEventMarker(clusterPoints));
    }

    /// <summary>
    /// The representative is the point nearest the mean x; MinBy returns the first of equal
    /// candidates. Callers always pass a non-empty list.
    /// </summary>
    private static VisibleEventMarker CreateEventMarker(IReadOnlyList<VisibleEventPoint> points)
    {
        var averageX = points.Average(point => point.X);
        var representative = points.MinBy(point => Math.Abs(point.X - averageX))!;
        return new VisibleEventMarker(representative.Event, representative.X, points.ToArray());
    }

    /// <summary>
    /// Stores the markers with the exact key BuildVisibleEventMarkers checks, including an empty
    /// result, so views without events are not rescanned.
    /// </summary>
    private void CacheVisibleEventMarkers(
        IEnumerable source,
        double width,
        double dpi,
        IReadOnlyList<VisibleEventMarker> markers)
    {
        _eventMarkerCacheSource = source;
        _eventMarkerCacheStartUtc = ViewStartUtc;
        _eventMarkerCacheDuration = ViewDuration;
        _eventMarkerCacheWidth = width;
        _eventMarkerCacheDpi = dpi;
        _eventMarkerCache = markers;
    }

    private static void LoadingStateChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
    {
        ((ArchiveTimelineControl)source).UpdateLoadingAnimation();
    }

    /// <summary>
    /// Goes through the colour, so a blank, null or unrecognised type falls back to green.
    /// </summary>
    private static EventMarkerPalette ResolveEventMarkerPalette(string? type)
    {
        var color = ResolveEventMarkerColor(type);
        return color == OrangeEventMarkerColor ? OrangeEventMarker
            : color == RedEventMarkerColor ? RedEventMarker
            : color == BlueEventMarkerColor ? BlueEventMarker
            : GreenEventMarker;
    }

    /// <summary>
    /// Type names are trimmed and lower-cased before matching. Both English colour names and their
    /// Cyrillic equivalents are accepted.
    /// </summary>
    private static Color ResolveEventMarkerColor(string? type)
    {
        return type?.Trim().ToLowerInvariant() switch
        {
            "orange" or "оранжевый" => OrangeEventMarkerColor,
            "red" or "красный" => RedEventMarkerColor,
            "blue" or "синий" => BlueEventMarkerColor,
            "зелёный" or "зеленый" or "green" => GreenEventMarkerColor,
            _ => GreenEventMarkerColor
        };
    }

    private sealed record EventMarkerPalette(Pen LinePen, Brush Fill);

    /// <summary>
    /// One frozen brush is shared by the triangle fill and a 2.4 px square-capped line pen.
    /// Freezing lets these static instances be reused on every render.
    /// </summary>
    private static EventMarkerPalette CreateEventMarkerPalette(Color color)
    {
        var fillBrush = new SolidColorBrush(color);
        fillBrush.Freeze();

        var linePen = new Pen(fillBrush, 2.4)
        {
            StartLineCap = PenLineCap.Square,
            EndLineCap = PenLineCap.Square
        };
        linePen.Freeze();
        return new EventMarkerPalette(linePen, fillBrush);
    }

    private static Pen CreateFrozenPen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// The timer runs only while the control is loaded and either IsLoading is set or ranges are
    /// present. The redraw always happens, so the overlay disappears as soon as loading ends.
    /// </summary>
    private void UpdateLoadingAnimation()
    {
        var active = IsLoaded && (IsLoading || LoadingRanges?.OfType<ArchiveLoadingRange>().Any() == true);
        if (active)
        {
            _loadingAnimationTimer.Start();
        }
        else
        {
            _loadingAnimationTimer.Stop();
        }

        InvalidateVisual();
    }
}
