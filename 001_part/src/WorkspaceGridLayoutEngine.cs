/*
 * Computes where workspace items sit on a 12-column grid with 12 visible rows. A horizontal
 * position is a whole column plus a fractional offset, in half-column steps. Calculate and
 * ApplyConfiguredAutoLayout share PackAutoRows, which fills rows left to right and centers each
 * row. The config variant writes positions back into the layouts and then centers the block
 * vertically. CalculateManual keeps stored positions for items already placed. Items flagged
 * NeedsPlacement then go, in order, into the first free slot from a top-down, left-to-right scan.
 * PlaceItemInFirstAvailablePosition runs the same scan directly on configs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;
using Object=UnityEngine.Object;

/// <summary>
/// The left edge in column units is Column + ColumnOffset. ColumnSpan is a float so that manual
/// layouts can hold half-column widths.
/// </summary>
public class WorkspaceGridPlacement
{
    public IWorkspaceLayoutItem Item { get; }

    public int Column { get; }
    public int Row { get; }
    public float ColumnSpan { get; }
    public int RowSpan { get; }
    public float ColumnOffset { get; }
    public WorkspaceGridPlacement(
        IWorkspaceLayoutItem item,
        int column,
        int row,
        float columnSpan,
        int rowSpan,
        float columnOffset = 0f)
    {
        Item = item;
        Column = column;
        Row = row;
        ColumnSpan = columnSpan;
        RowSpan = rowSpan;
        ColumnOffset = columnOffset;
    }
}
public class WorkspaceGridLayoutEngine
{
    public const float HorizontalStep = 0.5f;

    /// <summary>
    /// Holds an item of the current row until the row is complete, because centering needs the
    /// row's total width.
    /// </summary>
    private class PendingAutoItem<T>
    {
        public T Item { get; }
        public int ColumnSpan { get; }
        public int RowSpan { get; }

        public PendingAutoItem(T item,int columnSpan,int rowSpan)
        {
            Item = item;
            ColumnSpan = columnSpan;
            RowSpan = rowSpan;
        }
    }

    /// <summary>
    /// Defers an unplaced item until every item with a stored position is in the placement list.
    /// </summary>
    private class PendingManualItem
    {
        public IWorkspaceLayoutItem Item { get; }
        public float ColumnSpan { get; }
        public int RowSpan { get; }

        public PendingManualItem(IWorkspaceLayoutItem item,float columnSpan,int rowSpan)
        {
            Item = item;
            ColumnSpan = columnSpan;
            RowSpan = rowSpan;
        }
    }

    public const int ColumnCount = 12;
    public const int VisibleRowCount = 12;

    public List<WorkspaceGridPlacement> Calculate(
        IReadOnlyList<IWorkspaceLayoutItem> items,
        float viewportWidth,
        float viewportHeight,
        float gridGap)
    {
        // Twelve tracks have 11 gaps between them. Rows reuse the same count because
        // VisibleRowCount is also 12. For example, width 1210 with gap 10 gives 1100 usable and a
        // column width of about 91.67.
        float totalGap = gridGap * 11f;
        float usableWidth = viewportWidth - totalGap;
        float usableHeight = viewportHeight - totalGap;
        float columnWidth = usableWidth / ColumnCount;
        float rowHeight = usableHeight / VisibleRowCount;

        // A viewport too small for its gaps returns no placements rather than computing spans from
        // negative sizes.
        if (columnWidth <= 0f || rowHeight <= 0f)
        {
            return new List<WorkspaceGridPlacement>();
        }
        var placements = new List<WorkspaceGridPlacement>();

        PackAutoRows<IWorkspaceLayoutItem>(
            items,
            item => CalculateColumnSpan(item, columnWidth, gridGap),
            item => CalculateRowSpan(item, rowHeight, gridGap),
            (item, column, row, columnSpan, rowSpan, columnOffset) =>
                placements.Add(new WorkspaceGridPlacement(
                    item,
                    column,
                    row,
                    columnSpan,
                    rowSpan,
                    columnOffset
                )));

        return placements;
    }
    /// <summary>
    /// Spans come from the stored layout values, rounded and clamped, and AutoSize is ignored here.
    /// Only Column, ColumnOffset and Row are written back, so the stored spans keep their original
    /// values.
    /// </summary>
    public void ApplyConfiguredAutoLayout(IReadOnlyList<WorkspaceItemConfig> items)
    {
        PackAutoRows<WorkspaceItemConfig>(
            items,
            item => Mathf.Clamp(Mathf.RoundToInt(item.Layout.ColumnSpan),1,ColumnCount),
            item => Mathf.Clamp(item.Layout.RowSpan,1,VisibleRowCount),
            (item, column, row, _, _, columnOffset) =>
            {
                item.Layout.Column = column;
                item.Layout.ColumnOffset = columnOffset;
                item.Layout.Row = row;
            });
        CenterConfiguredAutoLayoutVertically(items);
    }
    /// <summary>
    /// This is greedy packing. The first item of a row is always accepted, and a later item starts
    /// a new row when it would pass 12 columns. A row is as tall as its tallest item, and the next
    /// row starts below that height.
    /// </summary>
    void PackAutoRows<T>(
        IReadOnlyList<T> items,
        Func<T,int> columnSpanSelector,
        Func<T,int> rowSpanSelector,
        Action<T,int,int,int,int,float> addPlacement)
    {
        var rowItems=new List<PendingAutoItem<T>>();
        int currentRow=0;
        int currentColumn=0;
        int currentRowSpan=1;
        foreach(var item in items)
        {
            int columnSpan=columnSpanSelector(item);
            int itemRowSpan=rowSpanSelector(item);
            // For example, spans 5, 5 and 4: after 5+5=10, adding 4 gives 14, which is more than
            // 12, so the first two are emitted as one row and the 4-wide item starts the next row.
            if(rowItems.Count>0 && currentColumn+columnSpan>ColumnCount)
            {
                AddCenteredAutoRow(rowItems,currentRow,addPlacement);
                currentRow+=currentRowSpan;
                rowItems.Clear();
                currentColumn=0;
                currentRowSpan=1;
            }
            rowItems.Add(new PendingAutoItem<T>(item,columnSpan,itemRowSpan));
            currentColumn+=columnSpan;
            currentRowSpan=Mathf.Max(currentRowSpan,itemRowSpan);
        }
        if(rowItems.Count>0)
        {
            AddCenteredAutoRow(rowItems,currentRow,addPlacement);
        }
    }

    /// <summary>
    /// Half of the unused columns go to the left margin. For example, 7 occupied columns give
    /// startUnits 2.5, so the row starts at column 2 with offset 0.5, and every item in the row
    /// shares that offset.
    /// </summary>
    void AddCenteredAutoRow<T>(
        List<PendingAutoItem<T>>rowItems,
        int row,
        Action<T,int,int,int,int,float>addPlacement)
    {
        var occupied=rowItems.Sum(item=>item.ColumnSpan);
        float startUnits=(ColumnCount-occupied)*0.5f;
        int column=Mathf.FloorToInt(startUnits);
        float offset=startUnits-column;
        foreach(var entry in rowItems)
        {
            addPlacement(entry.Item,column,row,entry.ColumnSpan,entry.RowSpan,offset);
            // Spans are whole grid cells even when auto-centering offsets them.
            column+=entry.ColumnSpan;
        }
    }

    /// <summary>
    /// Adding one gap to the item width and one gap to each column makes n columns cover
    /// n*columnWidth + (n-1)*gap. For example, column width 90, gap 10 and requested width 185 give
    /// ceil(195/100) = 2.
    /// </summary>
    int CalculateColumnSpan(
        IWorkspaceLayoutItem item,
        float columnWidth,
        float columnGap)
    {
        var layout = item.ItemConfig.Layout;

        // Without AutoSize the stored float span is rounded. Mathf.RoundToInt sends .5 to the even
        // integer, so 2.5 becomes 2 and 3.5 becomes 4.
        if (!layout.AutoSize)
        {
            return Mathf.Clamp(
                Mathf.RoundToInt(layout.ColumnSpan),
                1,
                ColumnCount);
        }

        var requestedWidth = Mathf.Max(
            item.SizeRequest.MinimumWidth,
            item.SizeRequest.PreferredWidth);

        var itemOuterWidth = requestedWidth + columnGap;
        var trackWidth = columnWidth + columnGap;

        return Mathf.Clamp(
            Mathf.CeilToInt(itemOuterWidth / trackWidth),
            1,
            ColumnCount);
    }

    /// <summary>
    /// The height uses the same gap-inclusive formula as the width. The configured span, clamped to
    /// 1–12, is used when AutoSize is off or the requested height is zero or negative.
    /// </summary>
    int CalculateRowSpan(
        IWorkspaceLayoutItem item,
        float rowHeight,
        float gridGap)
    {
        var layout = item.ItemConfig.Layout;
        var configuredSpan = Mathf.Clamp(layout.RowSpan, 1, VisibleRowCount);

        var requestedHeight = Mathf.Max(
            item.SizeRequest.MinimumHeight,
            item.SizeRequest.PreferredHeight);

        if (!layout.AutoSize || requestedHeight <= 0f)
        {
            return configuredSpan;
        }
        return Mathf.Clamp(
            Mathf.CeilToInt((requestedHeight + gridGap) / (rowHeight + gridGap)),
            1,
            VisibleRowCount);
    }
    /// <summary>
    /// Items with stored positions are added first, in input order, and are not checked against
    /// each other. Pending items are then placed one by one, so each avoids every fixed item and
    /// every pending item placed before it.
    /// </summary>
    public List<WorkspaceGridPlacement> CalculateManual(
        IReadOnlyList<IWorkspaceLayoutItem> items,
        float viewportWidth,
        float viewportHeight,
        float gridGap)
    {
        float totalGap = gridGap * 11f;
        float usableWidth = viewportWidth - totalGap;
        float usableHeight = viewportHeight - totalGap;

        float columnWidth = usableWidth / ColumnCount;
        float rowHeight = usableHeight / VisibleRowCount;

        if (columnWidth <= 0f || rowHeight <= 0f)
        {
            return new List<WorkspaceGridPlacement>();
        }

        var placements = new List<WorkspaceGridPlacement>();
        var pending = new List<PendingManualItem>();

        foreach (var item in items)
        {
            var layout = item.ItemConfig.Layout;

            // A manual span is snapped to half columns and clamped to 1–12. For example, 3.3 snaps
            // to 3.5.
            var columnSpan = layout.AutoSize
                ? CalculateColumnSpan(item, columnWidth, gridGap)
                : Mathf.Clamp(SnapHorizontalGridValue(layout.ColumnSpan), 1f, ColumnCount);

            var rowSpan = CalculateRowSpan(item, rowHeight, gridGap);

            if (layout.NeedsPlacement)
            {
                pending.Add(new PendingManualItem(
                    item,
                    columnSpan,
                    rowSpan));
                continue;
            }

            placements.Add(new WorkspaceGridPlacement(
                item,
                layout.Column,
                layout.Row,
                columnSpan,
                rowSpan,
                layout.ColumnOffset
            ));
        }

        foreach (var entry in pending)
        {
            int column;
            float columnOffset;
            int row;

            FindFirstAvailableManualPosition(
                placements,
                entry.ColumnSpan,
                entry.RowSpan,
                out column,
                out columnOffset,
                out row);

            placements.Add(new WorkspaceGridPlacement(
                entry.Item,
                column,
                row,
                entry.ColumnSpan,
                entry.RowSpan,
                columnOffset
            ));
        }

        return placements;
    }
    /// <summary>
    /// Rounds to the nearest multiple of 0.5. Mathf.Round sends ties to even, so 0.25 gives 0 and
    /// 0.75 gives 1.
    /// </summary>
    public static float SnapHorizontalGridValue(float value)
    {
        return Mathf.Round(value / HorizontalStep) * HorizontalStep;
    }

    /// <summary>
    /// For example, 3.5 gives column 3 with offset 0.5, and -0.5 gives column -1 with offset 0.5.
    /// </summary>
    public static void SplitHorizontalPosition(float position,out int column,out float columnOffset)
    {
        float snapped=SnapHorizontalGridValue(position);
        column=Mathf.FloorToInt(snapped);
        columnOffset=snapped-column;
    }

    void FindFirstAvailableManualPosition(
        List<WorkspaceGridPlacement> placements,
        float columnSpan,
        int rowSpan,
        out int column,
        out float columnOffset,
        out int row)
    {
        // This is the last half-step index at which the item still fits within 12 columns. For
        // example, span 3.5 gives 17, so left edges run from 0 to 8.5. The 0.001 keeps float error
        // from dropping that last index.
        int maximumIndex= Mathf.FloorToInt(Mathf.Max(0f,ColumnCount - columnSpan) / HorizontalStep + 0.001f);
        int occupiedRows = 0;

        foreach (var placement in placements)
        {
            occupiedRows = Mathf.Max(
                occupiedRows,
                placement.Row + placement.RowSpan);
        }

        // The scan covers at least the visible rows, and always includes the first row below every
        // existing placement.
        int maximumRow = Mathf.Max(VisibleRowCount, occupiedRows);

        for (var currentRow = 0; currentRow <= maximumRow; currentRow++)
        {
            for (var index = 0; index <= maximumIndex; index++)
            {
                float left = index * HorizontalStep;

                if (CanPlaceManualWidget(
                        placements,
                        left,
                        currentRow,
                        columnSpan,
                        rowSpan))
                {
                    SplitHorizontalPosition(left, out column, out columnOffset);
                    row = currentRow;
                    return;
                }
            }
        }

        SplitHorizontalPosition(0f, out column, out columnOffset);
        row = occupiedRows;
    }

    /// <summary>
    /// Rectangles are half-open, so shared edges do not count as overlap. For example, an item
    /// spanning 0–6 next to one starting at 6 fits.
    /// </summary>
    bool CanPlaceManualWidget(
        List<WorkspaceGridPlacement> placements,
        float left,
        int row,
        float columnSpan,
        int rowSpan)
    {
        float right = left + columnSpan;
        var bottom = row + rowSpan;

        foreach (var placement in placements)
        {
            var otherLeft = placement.Column + placement.ColumnOffset;
            var otherRight = otherLeft + placement.ColumnSpan;
            var otherTop = placement.Row;
            var otherBottom = otherTop + placement.RowSpan;

            var overlaps =
                left < otherRight &&
                right > otherLeft &&
                row < otherBottom &&
                bottom > otherTop;

            if (overlaps)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any config with the same ItemId is skipped, so the item's own stored position never blocks
    /// it. The stored ColumnSpan is used as is, without snapping or clamping. A span of 12 or more
    /// allows only index 0.
    /// </summary>
    public void PlaceItemInFirstAvailablePosition(IReadOnlyList<WorkspaceItemConfig>items,WorkspaceItemConfig item)
    {
        if(item==null)
        {
            return;
        }
        WorkspaceItemLayoutConfig layout=item.Layout;
        int maximumIndex=Mathf.FloorToInt(Mathf.Max(0f,ColumnCount-layout.ColumnSpan)/HorizontalStep+.001f);
        int occupiedRows=0;
        foreach(var other in items)
        {
            if(other.ItemId==item.ItemId)
            {
                continue;
            }
            occupiedRows=Mathf.Max(occupiedRows,other.Layout.Row+other.Layout.RowSpan);
        }
        int maximumRow=Mathf.Max(VisibleRowCount,occupiedRows);
        for(int row=0;row<=maximumRow;row++)
        {
            for(int index=0;index<=maximumIndex;index++)
            {
                float left=index*HorizontalStep;
                if(CanPlaceItem(items,item,left,row,layout.ColumnSpan,layout.RowSpan))
                {
                    int column;
                    float columnOffset;
                    SplitHorizontalPosition(left,out column,out columnOffset);
                    layout.Column=column;
                    layout.ColumnOffset=columnOffset;
                    layout.Row=row;
                    return;
                }
            }
        }
        layout.Column=0;
        layout.ColumnOffset=0f;
        layout.Row=occupiedRows;
    }
    /// <summary>
    /// Same half-open overlap test as CanPlaceManualWidget, applied to stored config layouts and
    /// skipping matching ItemIds.
    /// </summary>
    bool CanPlaceItem(IReadOnlyList<WorkspaceItemConfig>items,WorkspaceItemConfig item,float left,int row,float columnSpan,int rowSpan)
    {
        float right=left+columnSpan;
        int bottom=row+rowSpan;
        foreach(var other in items)
        {
            if(other.ItemId==item.ItemId)
            {
                continue;
            }
            WorkspaceItemLayoutConfig otherLayout=other.Layout;
            float otherLeft=otherLayout.Column+otherLayout.ColumnOffset;
            float otherRight=otherLeft+otherLayout.ColumnSpan;
            float otherTop=otherLayout.Row;
            float otherBottom=otherTop+otherLayout.RowSpan;
            bool overlaps=left<otherRight&&right>otherLeft&&row<otherBottom&&bottom>otherTop;
            if(overlaps)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Shifts every item down by half of the free visible rows. For example, 5 occupied rows give
    /// RoundToInt(3.5) = 4, and 11 occupied rows give RoundToInt(0.5) = 0, so nothing moves.
    /// </summary>
    void CenterConfiguredAutoLayoutVertically(
        IReadOnlyList<WorkspaceItemConfig> items)
    {
        if (items == null || items.Count <= 0)
        {
            return;
        }

        var occupiedRows = 0;

        foreach (var item in items)
        {
            occupiedRows = Mathf.Max(
                occupiedRows,
                item.Layout.Row + item.Layout.RowSpan);
        }

        // A block that fills or exceeds the visible rows stays at the top.
        if (occupiedRows >= VisibleRowCount)
        {
            return;
        }

        var verticalOffset = Mathf.RoundToInt(
            (VisibleRowCount - occupiedRows) * 0.5f);

        if (verticalOffset <= 0)
        {
            return;
        }

        foreach (var item in items)
        {
            item.Layout.Row += verticalOffset;
        }
    }
}
