/*
 * Computes the size a deck widget wants inside a workspace from its layout and the card count of
 * each section. Calculate measures the content with MeasureContent and clamps it to the workspace.
 * When the content overflows, it reserves scrollbar space and measures again, until no new
 * scrollbar is needed. The Horizontal layout always takes the full workspace width and the
 * Vertical layout the full height; other layouts shrink to fit their content.
 */
using System.Collections.Generic;
using UnityEngine;

public class DeckWidgetSizeCalculator
{
    public Vector2 Calculate(
        MultiCardViewerLayout layout,
        IReadOnlyList<int> sectionCardCounts,
        DeckWidgetLayoutMetrics metrics,
        float workspaceWidth,
        float workspaceHeight,
        float headerHeight,
        float verticalScrollbarWidth,
        float horizontalScrollbarHeight)
    {
        // A zero or negative workspace size yields a zero size.
        if (workspaceWidth <= 0f || workspaceHeight <= 0f)
        {
            return Vector2.zero;
        }

        bool reservesHorizontalBar = false;
        bool reservesVerticalBar = false;
        Vector2 result = Vector2.zero;
        // Each pass that does not stop adds at least one reserved bar, and there are only two
        // bars, so the loop settles within three passes; the fourth is spare.
        for (int attempt = 0; attempt < 4; attempt += 1)
        {
            float viewportScrollbarWidth = reservesVerticalBar ? verticalScrollbarWidth : 0f;
            float viewportScrollbarHeight = reservesHorizontalBar ? horizontalScrollbarHeight : 0f;
            Vector2 content = MeasureContent(
                layout,
                sectionCardCounts,
                metrics,
                Mathf.Max(1f, workspaceWidth - viewportScrollbarWidth));
            float desiredWidth = layout == MultiCardViewerLayout.Horizontal
                ? workspaceWidth
                : Mathf.Min(workspaceWidth, content.x + viewportScrollbarWidth);
            float desiredHeight = layout == MultiCardViewerLayout.Vertical
                ? workspaceHeight
                : Mathf.Min(workspaceHeight, headerHeight + content.y + viewportScrollbarHeight);
            result = new Vector2(desiredWidth, desiredHeight);

            // The 0.01 tolerance keeps content that fits exactly from triggering a bar because of
            // float rounding.
            bool needsHorizontalBar = content.x > desiredWidth - viewportScrollbarWidth + 0.01f;
            bool needsVerticalBar = content.y > desiredHeight - headerHeight - viewportScrollbarHeight + 0.01f;
            // Stops once every needed bar is already reserved; otherwise the reservations grow and
            // the content is measured again.
            if ((!needsHorizontalBar || reservesHorizontalBar) &&
                (!needsVerticalBar || reservesVerticalBar))
            {
                break;
            }

            reservesHorizontalBar |= needsHorizontalBar;
            reservesVerticalBar |= needsVerticalBar;
        }

        return result;
    }

    private Vector2 MeasureContent(
        MultiCardViewerLayout layout,
        IReadOnlyList<int> sectionCardCounts,
        DeckWidgetLayoutMetrics metrics,
        float availableWidth)
    {
        float chrome = metrics.ContentPadding;
        // With no sections, a placeholder box is measured, capped to the available width.
        if (sectionCardCounts.Count == 0)
        {
            return new Vector2(
                Mathf.Min(availableWidth, metrics.EmptyContentWidth),
                metrics.EmptyContentHeight + chrome);
        }

        if (layout == MultiCardViewerLayout.Horizontal)
        {
            // Sections sit side by side in one row of cards. For example, counts 3 and 2 with
            // default metrics give 16 + 5 × 148 = 756 wide and 8 + 24 + 204 = 236 high.
            float width = metrics.SectionSpacing * (sectionCardCounts.Count - 1);
            foreach (int count in sectionCardCounts)
            {
                width += count * metrics.CardColumnStride;
            }
            return new Vector2(width, chrome + metrics.SectionHeadingHeight + metrics.CardRowStride);
        }

        // Vertical uses one column; other layouts fit as many columns as the width allows, for
        // example 500 / 148 = 3.37, which gives 3 columns.
        int columnCount = layout == MultiCardViewerLayout.Vertical
            ? 1
            : Mathf.Max(1, Mathf.FloorToInt(availableWidth / metrics.CardColumnStride));
        int maximumColumns = 1;
        float height = chrome;
        foreach (int count in sectionCardCounts)
        {
            maximumColumns = Mathf.Max(maximumColumns, Mathf.Min(columnCount, count));
            // Ceiling division: 7 cards in 3 columns give 6 / 3 + 1 = 3 rows. A count of 0 still
            // gives one row, because -1 / 3 truncates to 0.
            int rowCount = ((count - 1) / columnCount) + 1;
            height += metrics.SectionHeadingHeight + rowCount * metrics.CardRowStride;
        }
        // The width follows the widest section, capped at columnCount and never below one column.
        return new Vector2(maximumColumns * metrics.CardColumnStride, height);
    }
}
