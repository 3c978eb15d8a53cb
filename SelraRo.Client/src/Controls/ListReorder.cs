/*
 * Drag reordering for the view and scene lists. AnimatedListReorder lets the operator drag a row
 * of a list box to another place: while the pointer moves, the row is moved live and the rows it
 * passes slide aside through ViewReorderAnimation. On drop the move callback gets the item and
 * the item it now precedes (null at the end). A drag that ends without a drop, or a callback that
 * fails, puts back the order from the start of the drag, and the failure goes to the error
 * callback.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SelraRo.Client.Controls;

public sealed class AnimatedListReorder<T> where T : class
{
    private readonly ListBox _list;
    private readonly ObservableCollection<T> _items;
    private readonly Func<bool> _canReorder;
    private readonly Func<T, T?, Task> _move;
    private readonly Action<Exception> _onError;
    /// <summary>
    /// One data format per instance, so a row dragged from another list is never taken here.
    /// </summary>
    private readonly string _format = "SelraRo.ListReorder." + Guid.NewGuid().ToString("N");
    private Point _start;
    private T? _candidate;
    private T[]? _original;
    private bool _dropped;
    private bool _saving;

    public AnimatedListReorder(ListBox list, ObservableCollection<T> items, Func<bool> canReorder,
        Func<T, T?, Task> move, Action<Exception> onError)
    {
        (_list, _items, _canReorder, _move, _onError) = (list, items, canReorder, move, onError);
        list.AllowDrop = true;
        list.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _start = e.GetPosition(list);
            _candidate = (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as T;
        };
        list.PreviewMouseMove += (_, e) => BeginDrag(e);
        list.DragOver += (_, e) => DragOver(e);
        list.Drop += async (_, e) => await DropAsync(e);
    }

    /// <summary>
    /// Starts only past the system drag distance, with the permission granted and no earlier move
    /// still being sent.
    /// </summary>
    private void BeginDrag(MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _candidate is not { } item || _saving || !_canReorder()) return;
        var offset = e.GetPosition(_list) - _start;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _candidate = null;
        _original = [.. _items];
        _dropped = false;
        DragDrop.DoDragDrop(_list, new DataObject(_format, item), DragDropEffects.Move);
        if (!_dropped) Restore();
    }

    private void DragOver(DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (e.Data.GetData(_format) is not T dragged) return;
        e.Effects = DragDropEffects.Move;
        if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is not ListBoxItem row ||
            row.DataContext is not T target) return;
        int from = _items.IndexOf(dragged), to = _items.IndexOf(target);
        // The row moves only once the pointer has passed the middle of the target row, so two
        // rows do not swap back and forth under a resting pointer.
        var position = e.GetPosition(row).Y;
        if (from < 0 || to < 0 || from == to ||
            from < to && position < row.ActualHeight * .5 || from > to && position > row.ActualHeight * .5) return;
        ViewReorderAnimation.Move(_list, _items, from, to);
    }

    private async Task DropAsync(DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(_format) is not T dragged) return;
        _dropped = true;
        if (_original is { } original && original.SequenceEqual(_items)) return;
        var index = _items.IndexOf(dragged);
        _saving = true;
        try { await _move(dragged, index + 1 < _items.Count ? _items[index + 1] : null); }
        catch (Exception error)
        {
            Restore();
            _onError(error);
        }
        finally { _saving = false; }
    }

    /// <summary>
    /// Puts the drag-start order back only while the list still holds exactly the same items; a
    /// list replaced meanwhile keeps its new content.
    /// </summary>
    private void Restore()
    {
        if (_original is not { } original || original.Length != _items.Count || !original.All(_items.Contains)) return;
        for (var index = 0; index < original.Length; index++)
            if (_items.IndexOf(original[index]) != index) _items.Move(_items.IndexOf(original[index]), index);
    }
}

public static class ViewReorderAnimation
{
    private static readonly Duration SlideDuration = new(TimeSpan.FromMilliseconds(160));

    /// <summary>
    /// Moves the item at `from` to `to`, then slides every row between the two places from where it
    /// was drawn to its new place. Rows without a generated container move without animation.
    /// </summary>
    public static void Move<TItem>(ItemsControl container, ObservableCollection<TItem> items, int from, int to)
    {
        if (from == to || from < 0 || to < 0 || from >= items.Count || to >= items.Count) return;
        var moved = new List<(UIElement Row, Point Before)>();
        for (var index = Math.Min(from, to); index <= Math.Max(from, to); index++)
            if (container.ItemContainerGenerator.ContainerFromIndex(index) is UIElement row)
                moved.Add((row, row.TranslatePoint(default, container)));
        items.Move(from, to);
        container.UpdateLayout();
        foreach (var (row, before) in moved)
        {
            var after = row.TranslatePoint(default, container);
            var slide = new TranslateTransform(before.X - after.X, before.Y - after.Y);
            row.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, SlideDuration));
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, SlideDuration));
        }
    }
}
