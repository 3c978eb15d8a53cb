/*
 * Keeps a tree's scroll position across a rebuild of its items. Capture notes how far the tree is
 * scrolled; Restore scrolls back there once the new rows are laid out, or to the end when the
 * rebuilt tree has become shorter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelraRo.Client.Services;

public sealed class TreeViewportAnchor
{
    private readonly ScrollViewer _viewer;
    private readonly double _offset;

    private TreeViewportAnchor(ScrollViewer viewer, double offset) => (_viewer, _offset) = (viewer, offset);

    /// <summary>
    /// Null while the tree has no scroll viewer yet, that is before its template is applied.
    /// </summary>
    public static TreeViewportAnchor? Capture(TreeView tree)
        => FindDescendant<ScrollViewer>(tree) is { } viewer ? new(viewer, viewer.VerticalOffset) : null;

    public void Restore()
        => _viewer.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
            () => _viewer.ScrollToVerticalOffset(Math.Min(_offset, _viewer.ScrollableHeight)));

    /// <summary>
    /// Depth first through the visual tree, so the element nearest the root on the first branch
    /// that has one is found.
    /// </summary>
    internal static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if ((child as T ?? FindDescendant<T>(child)) is { } found) return found;
        }
        return null;
    }
}
