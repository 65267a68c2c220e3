using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObnoTra.Views;

/// <summary>
/// Wraps its items into a grid of column-width cells, realizing only the rows that
/// are on screen. A dataset can be any size this way, whereas WrapPanel measures
/// every child on every layout pass.
/// </summary>
public sealed class VirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    public bool CanVerticallyScroll { get; set; } = true;
    public bool CanHorizontallyScroll { get; set; }

    /// <summary>Lines scrolled per wheel detent. Injected so the panel does not
    /// reach for user settings directly; returns a negative value for a
    /// whole-viewport page.</summary>
    public Func<int> WheelLines { get; set; } = () => System.Windows.SystemParameters.WheelScrollLines;

    private int _first = -1, _last = -1, _cols = 1;
    private Size _cell, _extent, _viewport;
    private Point _offset;

    /// <summary>Current number of columns — a flat grid has no other way to say so.</summary>
    public int Columns => _cols;
    /// <summary>Inclusive index range of the realized rows; -1 when nothing is realized.</summary>
    public int FirstRealized => _first;
    public int LastRealized => _last;

    private int ItemCount => ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;

    protected override Size MeasureOverride(Size availableSize)
    {
        // Reading InternalChildren makes sure the ItemContainerGenerator is connected before it is
        // used below.
        _ = InternalChildren;

        int count = ItemCount;
        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        bool unbounded = double.IsInfinity(availableSize.Height);
        double height = unbounded ? 0 : availableSize.Height;

        if (count == 0)
        {
            // A range of (0, -1) matches no index, so every realized child is removed.
            RemoveRealized(0, -1);
            _first = _last = -1;
            Update(new Size(width, 0), new Size(width, height));
            return new Size(width, unbounded ? 0 : height);
        }

        // A row's height is the tallest cell in it, which is only known once the
        // cells have been measured — yet the columns must be known BEFORE that, or
        // we would realize every row just to find out how tall they are. Measure
        // one cell to get a column width, then work out which rows are on screen.
        for (int pass = 0; pass < 3; pass++)
        {
            var cell = _cell;
            if (cell.Width <= 0 || cell.Height <= 0)
            {
                // Seed the cell size from item 0 when nothing has been measured yet.
                Realize(0, 0);
                cell = _cell;
                if (cell.Width <= 0 || cell.Height <= 0)
                    break;                      // nothing to size from yet
            }

            // For example, a width of 500 and a cell 120 wide give floor(4.16) = 4 columns. An
            // unmeasured width still gets one column.
            _cols = width <= 0 ? 1 : Math.Max(1, (int)Math.Floor(width / cell.Width));
            // Ceiling division: 10 items in 4 columns make 3 rows.
            int rows = (count + _cols - 1) / _cols;
            double extentH = rows * cell.Height;
            double viewH = unbounded ? extentH : height;

            // Clamp into [0, extent - viewport], because items removed since the last pass can
            // leave the old offset past the end.
            _offset.Y = Math.Max(0, Math.Min(_offset.Y, Math.Max(0, extentH - viewH)));
            _offset.X = 0;

            int firstRow = (int)Math.Floor(_offset.Y / cell.Height);
            // Partly visible rows count. With offset 150, viewport 300 and rows 100 high, rows 1
            // to 4 are realized.
            int lastRow = Math.Min(rows - 1, (int)Math.Ceiling((_offset.Y + viewH) / cell.Height) - 1);
            int first = Math.Min(count - 1, firstRow * _cols);
            int last = Math.Min(count - 1, (lastRow + 1) * _cols - 1);

            // New containers are realized before the rest are dropped. Children outside [first,
            // last] are then removed.
            Realize(first, last);
            RemoveRealized(first, last);
            _first = first;
            _last = last;
            Update(new Size(_cols * cell.Width, extentH), new Size(width, viewH));

            // Size compares by value, so this is true only when no realized cell was larger than
            // the cell used for the columns.
            if (_cell == cell)
                break;                          // columns already matched the realized cells
        }

        // A horizontal StackPanel measures its children infinitely wide; never let
        // that become the extent.
        return new Size(width, unbounded ? _extent.Height : height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var gen = ItemContainerGenerator;
        // Nothing has been measured, so there is no cell size to place children by.
        if (_cell.Width <= 0 || _cell.Height <= 0)
            return finalSize;

        for (int i = 0; i < InternalChildren.Count; i++)
        {
            // Maps the child slot to its item index. A child with no item index is skipped.
            int idx = gen.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            if (idx < 0)
                continue;
            int row = idx / _cols;
            int col = idx % _cols;
            // The panel scrolls itself, so the offset is subtracted here rather than by the
            // ScrollViewer.
            InternalChildren[i].Arrange(new Rect(
                col * _cell.Width - _offset.X,
                row * _cell.Height - _offset.Y,
                _cell.Width,
                _cell.Height));
        }
        return finalSize;
    }

    private void Realize(int first, int last)
    {
        if (last < first)
            return;

        var gen = ItemContainerGenerator;
        var pos = gen.GeneratorPositionFromIndex(first);
        // Offset 0 means the item at first is already realized at pos.Index. Otherwise pos points
        // at the realized item before it, so the new child goes one slot later. With nothing
        // realized, pos is (-1, first + 1), giving slot 0.
        int childIndex = pos.Offset == 0 ? pos.Index : pos.Index + 1;

        // allowStartAtRealizedItem returns existing containers too, with created false, so
        // childIndex stays in step with the children.
        using (gen.StartAt(pos, GeneratorDirection.Forward, allowStartAtRealizedItem: true))
        {
            for (int i = first; i <= last; i++)
            {
                var child = (UIElement)gen.GenerateNext(out bool created);
                if (created)
                {
                    if (childIndex >= InternalChildren.Count)
                        AddInternalChild(child);
                    else
                        InsertInternalChild(childIndex, child);
                    // Only new containers are prepared; reused ones already were.
                    gen.PrepareItemContainer(child);
                }

                // Measured without limits, so DesiredSize is the natural size. Every cell takes
                // the largest size seen, and _cell never shrinks.
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var s = child.DesiredSize;
                if (s.Width > _cell.Width || s.Height > _cell.Height)
                    _cell = new Size(Math.Max(_cell.Width, s.Width), Math.Max(_cell.Height, s.Height));
                childIndex++;
            }
        }
    }

    private void RemoveRealized(int first, int last)
    {
        var gen = ItemContainerGenerator;
        // Walks backwards so removals don't shift the slots still to be visited. The generator and
        // InternalChildren are trimmed at the same slot to stay aligned.
        for (int i = InternalChildren.Count - 1; i >= 0; i--)
        {
            var pos = new GeneratorPosition(i, 0);
            int idx = gen.IndexFromGeneratorPosition(pos);
            if (idx < first || idx > last)
            {
                gen.Remove(pos, 1);
                RemoveInternalChildRange(i, 1);
            }
        }
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            // Drop the containers at the positions the change reports so InternalChildren keeps
            // matching generator positions. Rows are rebuilt on the next measure.
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
                if (args.ItemUICount > 0)
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Move:
                if (args.ItemUICount > 0)
                    RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Reset:
                if (InternalChildren.Count > 0)
                    RemoveInternalChildRange(0, InternalChildren.Count);
                // -1 marks that no rows are realized.
                _first = _last = -1;
                break;
        }
        InvalidateMeasure();
    }

    // ---- IScrollInfo -------------------------------------------------------

    private void Update(Size extent, Size viewport)
    {
        // ScrollOwner is told only on a real change, not on every measure pass.
        bool changed = extent != _extent || viewport != _viewport;
        _extent = extent;
        _viewport = viewport;
        if (changed)
            ScrollOwner?.InvalidateScrollInfo();
    }

    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    public double HorizontalOffset => _offset.X;
    public double VerticalOffset => _offset.Y;
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// A line is a third of a row, capped at 48. A 90-high row gives 30, a 200-high row gives 48.
    /// Before any cell is measured, a line is 16.
    /// </summary>
    private double Line => _cell.Height > 0 ? Math.Min(48, _cell.Height / 3) : 16;

    public void SetVerticalOffset(double offset)
    {
        // Clamp to [0, extent - viewport].
        offset = Math.Max(0, Math.Min(offset, Math.Max(0, _extent.Height - _viewport.Height)));
        if (offset == _offset.Y)
            return;
        _offset.Y = offset;
        // The visible rows are chosen in MeasureOverride, so a new offset needs a new measure.
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }

    /// <summary>
    /// There is no horizontal scrolling; MeasureOverride keeps X at 0.
    /// </summary>
    public void SetHorizontalOffset(double offset) { }

    public void LineUp() => SetVerticalOffset(_offset.Y - Line);
    public void LineDown() => SetVerticalOffset(_offset.Y + Line);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageUp() => SetVerticalOffset(_offset.Y - _viewport.Height);
    public void PageDown() => SetVerticalOffset(_offset.Y + _viewport.Height);
    public void PageLeft() { }
    public void PageRight() { }

    // WHEEL SCROLLING. One notch scrolls WheelLines() steps of `Line`; a negative
    // value pages by a whole viewport instead.
    internal double WheelDelta()
    {
        // For example, 3 lines with 90-high rows gives 3 × 30 = 90 per notch.
        int lines = WheelLines();
        if (lines < 0)
            return _viewport.Height;
        return lines * Line;
    }
    public void MouseWheelUp() => SetVerticalOffset(_offset.Y - WheelDelta());
    public void MouseWheelDown() => SetVerticalOffset(_offset.Y + WheelDelta());
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (visual is not UIElement)
            return rectangle;

        // BringIntoView may pass a descendant; walk up to the direct child. Anything
        // that is not one of our children is left alone.
        DependencyObject? child = visual;
        // Ends null when the visual is not inside this panel.
        while (child != null && VisualTreeHelper.GetParent(child) != this)
            child = VisualTreeHelper.GetParent(child);
        if (child == null)
            return rectangle;

        int index = ItemContainerGenerator.IndexFromGeneratorPosition(
            new GeneratorPosition(InternalChildren.IndexOf((UIElement)child), 0));
        if (index >= 0)
            ScrollToRow(index / _cols);
        // The rectangle is returned unchanged; scrolling is done by whole rows.
        return rectangle;
    }

    protected override void BringIndexIntoView(int index)
    {
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= ItemCount)
            return;
        ScrollToRow(index / _cols);
    }

    private void ScrollToRow(int row)
    {
        if (_cell.Height <= 0)
            return;
        // Scrolls as little as needed. For row 5 with 100-high rows, a 300 viewport and offset 0,
        // bottom 600 gives offset 300. A row already on screen does not scroll.
        double top = row * _cell.Height;
        double bottom = top + _cell.Height;
        if (top < _offset.Y)
            SetVerticalOffset(top);
        else if (bottom > _offset.Y + _viewport.Height)
            SetVerticalOffset(bottom - _viewport.Height);
    }

    // ---- Keyboard navigation ----------------------------------------------

    /// <summary>
    /// Index the selection should move to for an arrow key, or <paramref name="current"/>
    /// when the move is impossible (already at an edge). Up and down step across
    /// the actual row width.
    /// </summary>
    public int NextIndex(int current, Key key, FlowDirection flow = FlowDirection.LeftToRight)
    {
        int count = ItemCount;
        // An empty list returns -1; no selection yet starts at 0; an index past the end is clamped
        // to the last item.
        if (count == 0)
            return -1;
        if (current < 0)
            return 0;
        if (current > count - 1)
            current = count - 1;

        // In right-to-left flow, Left moves to the next index.
        int step = flow == FlowDirection.RightToLeft ? -1 : 1;
        int row = current / _cols;
        int lastRow = (count - 1) / _cols;

        switch (key)
        {
            case Key.Left:
                return Math.Max(0, Math.Min(count - 1, current - step));
            case Key.Right:
                return Math.Max(0, Math.Min(count - 1, current + step));
            case Key.Up:
                return row > 0 ? current - _cols : current;
            case Key.Down:
                // The last row may be partial. With 10 items in 4 columns, Down from 6 lands on 9.
                return row < lastRow ? Math.Min(count - 1, current + _cols) : current;
            default:
                return current;
        }
    }
}
