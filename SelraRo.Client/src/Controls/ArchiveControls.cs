/*
 * Supplies the archive view's WPF parts: an adorner that lays an overlay element over another
 * element, event argument types for seek, preview and view-change notifications, and a control
 * that tiles rotated watermark text. Every event argument type converts its timestamps to UTC when
 * constructed, so handlers always see UTC values whatever offset the caller passed. The watermark
 * control draws only in OnRender and needs no input: it ignores hits, cannot take focus and clips
 * to its bounds.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Media;

namespace SelraRo.Client.Controls;

/// <summary>
/// Hosts exactly one overlay as its only visual child until DetachOverlay is called, and sizes that
/// overlay to cover the adorned element.
/// </summary>
internal sealed class PreviewOverlayAdorner : System.Windows.Documents.Adorner
{
    private readonly UIElement _overlay;
    /// <summary>
    /// Starts true because the constructor adds the overlay as a visual child straight away.
    /// </summary>
    private bool _attached = true;

    public PreviewOverlayAdorner(UIElement adornedElement, UIElement overlay) : base(adornedElement)
    {
        _overlay = overlay;
        IsHitTestVisible = true;
        AddVisualChild(_overlay);
    }

    public void DetachOverlay()
    {
        // Repeated calls do nothing, so the overlay is removed from the visual tree at most once.
        if (!_attached) return;
        RemoveVisualChild(_overlay);
        _attached = false;
    }

    /// <summary>
    /// Must stay in step with AddVisualChild and RemoveVisualChild, so WPF never asks
    /// GetVisualChild for an overlay that has been detached.
    /// </summary>
    protected override int VisualChildrenCount => _attached ? 1 : 0;
    protected override Visual GetVisualChild(int index)
    {
        if (!_attached || index != 0)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _overlay;
    }
    /// <summary>
    /// The adorner itself never counts as a hit, but IsHitTestVisible stays true so the overlay's
    /// own content can still receive the mouse.
    /// </summary>
    protected override System.Windows.Media.HitTestResult? HitTestCore(System.Windows.Media.PointHitTestParameters hitTestParameters) => null;
    protected override Size MeasureOverride(Size constraint)
    {
        // Measures against the adorned element's rendered size rather than the given constraint,
        // so the overlay always matches the element it covers.
        if (_attached) _overlay.Measure(AdornedElement.RenderSize);
        return AdornedElement.RenderSize;
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (_attached) _overlay.Arrange(new Rect(new System.Windows.Point(0, 0), finalSize));
        return finalSize;
    }
}

public sealed class ArchiveSeekEventArgs : EventArgs
{
    public ArchiveSeekEventArgs(DateTimeOffset cursorUtc) => CursorUtc = cursorUtc.ToUniversalTime();
    public DateTimeOffset CursorUtc { get; }
}

public sealed class ArchivePreviewRequestedEventArgs : EventArgs
{
    public ArchivePreviewRequestedEventArgs(DateTimeOffset atUtc, double anchorX)
    {
        AtUtc = atUtc.ToUniversalTime();
        AnchorX = anchorX;
    }
    public DateTimeOffset AtUtc { get; }
    public double AnchorX { get; }
}

public sealed class ArchiveViewChangedEventArgs : EventArgs
{
    public ArchiveViewChangedEventArgs(DateTimeOffset startUtc, TimeSpan duration, bool isFinal)
    {
        StartUtc = startUtc.ToUniversalTime();
        Duration = duration;
        IsFinal = isFinal;
    }
    public DateTimeOffset StartUtc { get; }
    public TimeSpan Duration { get; }
    public bool IsFinal { get; }
}

public sealed class ArchiveWatermarkControl : System.Windows.FrameworkElement
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(ArchiveWatermarkControl), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
    private static readonly Brush WatermarkBrush = CreateBrush(Color.FromArgb(78, 242, 248, 252));
    private static readonly Pen WatermarkOutline = CreateOutline();
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public ArchiveWatermarkControl()
    {
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }
    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Skips drawing when the element has no usable area or the text is blank.
        if (ActualWidth <= 1 || ActualHeight <= 1 || string.IsNullOrWhiteSpace(Text)) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The font is 5.5% of the shorter side, kept between 18 and 28: 800x400 gives 22, while
        // 1000x600 would give 33 and is capped at 28.
        var size = Math.Clamp(Math.Min(ActualWidth, ActualHeight) * 0.055, 18, 28);
        var formatted = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            size, WatermarkBrush, dpi.PixelsPerDip)
        {
            TextAlignment = TextAlignment.Center,
            Trimming = TextTrimming.None
        };
        drawingContext.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(RenderSize)));
        // Rotates the text grid by 24 degrees around the element's centre; the clip pushed above
        // still follows the unrotated bounds.
        drawingContext.PushTransform(new System.Windows.Media.RotateTransform(-24, ActualWidth / 2, ActualHeight / 2));
        // Running the grid a full diagonal past every edge keeps the rotated pattern covering the
        // corners that the rotation would otherwise leave empty.
        var diagonal = Math.Sqrt(ActualWidth * ActualWidth + ActualHeight * ActualHeight);
        // The spacing never drops below 340 by 104; for example, text 150 wide and 37 high gives a
        // horizontal step of 340 and a vertical step of about 163.
        var xStep = Math.Max(340, formatted.Width + 96);
        var yStep = Math.Max(104, formatted.Height * 4.4);
        var row = 0;
        // Alternating rows are offset by half a step, which keeps regular open
        // space while avoiding horizontal runs of identical text.
        for (var y = -diagonal; y <= ActualHeight + diagonal; y += yStep)
        {
            var rowOffset = row % 2 == 0 ? 0 : xStep / 2;
            for (var x = -diagonal + rowOffset; x <= ActualWidth + diagonal; x += xStep)
            {
                var origin = new Point(x - formatted.Width / 2, y - formatted.Height / 2);
                drawingContext.DrawGeometry(WatermarkBrush, WatermarkOutline, formatted.BuildGeometry(origin));
            }
            row++;
        }
        // The two pops undo the transform and then the clip, in reverse order of the pushes.
        drawingContext.Pop();
        drawingContext.Pop();
    }
    private static System.Windows.Media.Brush CreateBrush(Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        // Freezing lets the static brush and pen be shared by every instance without WPF tracking
        // changes to them.
        brush.Freeze();
        return brush;
    }
    private static Pen CreateOutline()
    {
        var pen = new Pen(CreateBrush(Color.FromArgb(132, 4, 12, 18)), 1.15) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }
}
