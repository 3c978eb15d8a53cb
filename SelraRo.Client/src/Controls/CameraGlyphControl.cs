/*
 * Draws a small outlined camera glyph at a fixed size, centred in whatever space the control is
 * given. The outline is drawn with the control's Foreground brush and StrokeThickness, and the
 * control ignores hits, so it is purely decorative. The body and lens dimensions are constants, so
 * a larger control adds empty space around the glyph rather than scaling it.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SelraRo.Client.Controls;

public sealed class CameraGlyphControl : System.Windows.Controls.Control
{
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(CameraGlyphControl), new FrameworkPropertyMetadata(1.25, FrameworkPropertyMetadataOptions.AffectsRender));
    public CameraGlyphControl()
    {
        // Aliased edges with device-pixel snapping keep the thin strokes sharp rather than blurred
        // across two pixels.
        SnapsToDevicePixels = true; UseLayoutRounding = true; RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        IsHitTestVisible = false;
    }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        base.OnRender(dc);
        var width = Math.Max(1, ActualWidth);
        var height = Math.Max(1, ActualHeight);
        // Falls back to white when Foreground is null and keeps the stroke between 0.25 and 4.
        var pen = new Pen(Foreground ?? Brushes.White, Math.Clamp(StrokeThickness, 0.25, 4))
        {
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        var bodyWidth = 10d;
        var bodyHeight = 7d;
        var lensWidth = 4d;
        var totalWidth = bodyWidth + lensWidth;
        // The glyph is 14 wide including the lens. In a 20-wide control, (20-14)/2 = 3, and the
        // added half pixel puts a 1-pixel stroke at 3.5, centred on a pixel row.
        var x = Math.Round((width - totalWidth) / 2d) + 0.5;
        var y = Math.Round((height - bodyHeight) / 2d) + 0.5;
        dc.DrawRoundedRectangle(null, pen, new Rect(x, y, bodyWidth, bodyHeight), 1, 1);
        var lens = new StreamGeometry();
        using (var context = lens.Open())
        {
            // The lens is a closed trapezoid that starts 2 in from the body's top and bottom at
            // its right edge, and flares to 0.8 in at its own right edge.
            context.BeginFigure(new Point(x + bodyWidth, y + 2), isFilled: false, isClosed: true);
            context.LineTo(new Point(x + totalWidth, y + 0.8), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(x + totalWidth, y + bodyHeight - 0.8), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(x + bodyWidth, y + bodyHeight - 2), isStroked: true, isSmoothJoin: false);
        }
        lens.Freeze();
        dc.DrawGeometry(null, pen, lens);
    }
}
