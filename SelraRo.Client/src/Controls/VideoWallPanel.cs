/*
 * Places the panel's visible children into the cells of a video wall: a uniform Rows by Columns
 * grid, or the 6, 8 or 13 cell layouts with one large feature tile, chosen by LayoutMode. Measure
 * and arrange both call BuildRects with the current visible-child count and size. The n-th visible
 * child always takes the n-th rectangle, so in the special layouts the first child gets the
 * feature tile. Collapsed children are left out of that numbering and are arranged into an empty
 * rect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SelraRo.Client.Controls;

public sealed class VideoWallPanel : Panel
{
    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(nameof(Rows), typeof(int), typeof(VideoWallPanel), new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(nameof(Columns), typeof(int), typeof(VideoWallPanel), new FrameworkPropertyMetadata(2, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// Any LayoutMode other than "6", "8" or "13", including this default, produces the uniform
    /// grid.
    /// </summary>
    public static readonly DependencyProperty LayoutModeProperty = DependencyProperty.Register(nameof(LayoutMode), typeof(string), typeof(VideoWallPanel), new FrameworkPropertyMetadata("uniform", FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int Rows { get => (int)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public string LayoutMode { get => (string)GetValue(LayoutModeProperty); set => SetValue(LayoutModeProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded dimension becomes 1 and anything smaller is raised to 1, so the reported
        // size is always finite.
        var size = NormalizeSize(availableSize);
        var children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
        var rects = BuildRects(LayoutMode, Rows, Columns, children.Length, size);
        // Each child is measured against its own cell's size rather than the whole panel's.
        for (var index = 0; index < children.Length; index++) children[index].Measure(index < rects.Count ? rects[index].Size : new Size(0, 0));
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
        var rects = BuildRects(LayoutMode, Rows, Columns, children.Length, finalSize);
        for (var index = 0; index < children.Length; index++) children[index].Arrange(index < rects.Count ? rects[index] : new Rect());
        foreach (var child in InternalChildren.Cast<UIElement>().Where(child => child.Visibility == Visibility.Collapsed)) child.Arrange(Rect.Empty);
        return finalSize;
    }

    private static Size NormalizeSize(Size size) => new(double.IsInfinity(size.Width) ? 1 : Math.Max(1, size.Width), double.IsInfinity(size.Height) ? 1 : Math.Max(1, size.Height));

    private static IReadOnlyList<Rect> BuildRects(string mode, int rows, int columns, int count, Size size)
    {
        // Special layouts yield cells in a fixed order and only the first count are kept. With
        // four children in mode 13, the centre tile and the three leftmost top-row cells are
        // filled.
        if (mode == "13") return BuildFrame13(size).Take(count).ToArray();
        if (mode == "6" || mode == "8") return BuildLargeCorner(mode == "8" ? 4 : 3, size).Take(count).ToArray();

        rows = Math.Max(1, rows);
        columns = Math.Max(1, columns);
        var width = size.Width / columns;
        var height = size.Height / rows;
        // Cells fill row by row: with 3 columns, child 4 lands at column 1, row 1.
        return Enumerable.Range(0, count).Select(i => new Rect((i % columns) * width, (i / columns) * height, width, height)).ToArray();
    }

    private static IEnumerable<Rect> BuildFrame13(Size size)
    {
        var w = size.Width / 4.0;
        var h = size.Height / 4.0;
        // This follows the same 13 cell geometry and order as the layout glyph: the centre 2 by 2
        // tile, then the border cells clockwise from the top-left.
        yield return new Rect(w, h, w * 2, h * 2);
        for (var column = 0; column < 4; column++) yield return new Rect(column * w, 0, w, h);
        yield return new Rect(3 * w, h, w, h);
        yield return new Rect(3 * w, 2 * h, w, h);
        for (var column = 3; column >= 0; column--) yield return new Rect(column * w, 3 * h, w, h);
        yield return new Rect(0, 2 * h, w, h);
        yield return new Rect(0, h, w, h);
    }

    private static IEnumerable<Rect> BuildLargeCorner(int grid, Size size)
    {
        var span = grid - 1;
        var w = size.Width / grid;
        var h = size.Height / grid;
        // The feature tile spans grid minus one units at the top-left, followed by cells down the
        // right edge and then along the bottom row.
        yield return new Rect(0, 0, w * span, h * span);
        for (var index = 0; index < span; index++) yield return new Rect(w * span, index * h, w, h);
        for (var index = 0; index < grid; index++) yield return new Rect(index * w, h * span, w, h);
    }
}
