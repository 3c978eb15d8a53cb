/*
 * Draws a small layout preview icon as one-pixel outlines: either a uniform rows-by-columns grid
 * or one of the 6, 8 and 13 cell layouts with a large feature tile. A change to any of its three
 * properties triggers a redraw through OnRender. OnRender takes the cell shapes from
 * BuildSpecialCells when SpecialLayout names one of those layouts, and otherwise draws the grid
 * lines itself.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelraRo.Client.Controls;

public sealed class LayoutGlyphControl : Control
{
    public static readonly DependencyProperty LayoutRowsProperty = DependencyProperty.Register(nameof(LayoutRows), typeof(int), typeof(LayoutGlyphControl), new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LayoutColumnsProperty = DependencyProperty.Register(nameof(LayoutColumns), typeof(int), typeof(LayoutGlyphControl), new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SpecialLayoutProperty = DependencyProperty.Register(nameof(SpecialLayout), typeof(string), typeof(LayoutGlyphControl), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public LayoutGlyphControl()
    {
        // Pixel snapping, layout rounding and aliased edges together keep each one-pixel stroke on
        // one device pixel rather than smeared across two.
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
    }

    public int LayoutRows { get => (int)GetValue(LayoutRowsProperty); set => SetValue(LayoutRowsProperty, value); }
    public int LayoutColumns { get => (int)GetValue(LayoutColumnsProperty); set => SetValue(LayoutColumnsProperty, value); }
    public string SpecialLayout { get => (string)GetValue(SpecialLayoutProperty); set => SetValue(SpecialLayoutProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Zero or negative counts draw a single cell, and counts above eight stop at eight
        // divisions.
        var rows = Math.Clamp(LayoutRows, 1, 8);
        var columns = Math.Clamp(LayoutColumns, 1, 8);
        var width = Math.Max(1, ActualWidth);
        var height = Math.Max(1, ActualHeight);
        // The pen falls back to white when Foreground is null, and it is frozen because it is
        // never changed after creation.
        var pen = new Pen(Foreground ?? Brushes.White, 1);
        pen.Freeze();

        if (SpecialLayout is "6" or "8" or "13")
        {
            foreach (var rect in BuildSpecialCells(SpecialLayout, width, height))
                dc.DrawRectangle(null, pen, new Rect(rect.X + 0.5, rect.Y + 0.5, Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1)));
            return;
        }

        var outer = new Rect(0.5, 0.5, Math.Max(0, width - 1), Math.Max(0, height - 1));
        dc.DrawRectangle(null, pen, outer);
        for (var column = 1; column < columns; column++)
        {
            // Divider positions are rounded to whole pixels and then offset by half; for width 40
            // and 3 columns the lines fall at 13.5 and 27.5.
            var x = Math.Round(width * column / columns) + 0.5;
            dc.DrawLine(pen, new Point(x, 0.5), new Point(x, height - 0.5));
        }

        for (var row = 1; row < rows; row++)
        {
            var y = Math.Round(height * row / rows) + 0.5;
            dc.DrawLine(pen, new Point(0.5, y), new Point(width - 0.5, y));
        }
    }

    private static IEnumerable<Rect> BuildSpecialCells(string mode, double width, double height)
    {
        // The 13 layout splits the icon into a 4 by 4 grid: a 2 by 2 feature cell in the centre,
        // then the twelve border cells clockwise from the top-left corner.
        if (mode == "13")
        {
            var w = width / 4.0;
            var h = height / 4.0;
            yield return new Rect(w, h, w * 2, h * 2);
            for (var column = 0; column < 4; column++) yield return new Rect(column * w, 0, w, h);
            yield return new Rect(3 * w, h, w, h);
            yield return new Rect(3 * w, 2 * h, w, h);
            for (var column = 3; column >= 0; column--) yield return new Rect(column * w, 3 * h, w, h);
            yield return new Rect(0, 2 * h, w, h);
            yield return new Rect(0, h, w, h);
            yield break;
        }

        // Any other mode gets the corner layout: a feature tile of span by span units at the
        // top-left, one column of cells to its right, and a full bottom row. Grid 3 gives 1+2+3 =
        // 6 cells and grid 4 gives 1+3+4 = 8.
        var grid = mode == "8" ? 4 : 3;
        var span = grid - 1;
        var unitW = width / grid;
        var unitH = height / grid;
        yield return new Rect(0, 0, unitW * span, unitH * span);
        for (var index = 0; index < span; index++) yield return new Rect(unitW * span, index * unitH, unitW, unitH);
        for (var index = 0; index < grid; index++) yield return new Rect(index * unitW, unitH * span, unitW, unitH);
    }
}
