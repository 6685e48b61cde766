/*
 * Drives a table widget built from existing UI Toolkit elements. It finds the header row, scroll
 * view and content by name, then adds header labels and InfoPanelElement rows and applies widths,
 * spacing and alignment by field id. Hover over headers or cells is reduced to one hovered column
 * id reported through ColumnHoverChanged, and headers also show a deferred tooltip. The three
 * width setters share preferredTableWidth, which ApplyViewportWidthConstraint narrows to the
 * scroll viewport before a deferred check decides whether the horizontal scroller is shown.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class InfoPanel
{
    /// <summary>
    /// Raised with the newly hovered field id, or null when no column is hovered; never raised
    /// twice in a row with the same value.
    /// </summary>
    public event Action<string> ColumnHoverChanged;

    /// <summary>
    /// Total table width (content plus padding on both sides) from the latest width setter; 0 means
    /// no width has been requested yet.
    /// </summary>
    private float preferredTableWidth;
    private readonly ScrollView contentScroll;
    private readonly VisualElement root;
    private readonly VisualElement header;
    private readonly VisualElement columnHeaderRow;
    private readonly VisualElement content;
    private readonly Label columnTooltip;
    private readonly WidgetHeader widgetHeader;
    private string hoveredColumnId;
    /// <summary>
    /// Top-left corner of the hovered header in root-local coordinates, kept so the deferred
    /// positioning step can place the tooltip above it.
    /// </summary>
    private Vector2 columnTooltipAnchor;

    public Button SettingsButton => widgetHeader.SettingsButton;
    public float HeaderHeight => header.resolvedStyle.height;
    public VisualElement Root => root;
    public VisualElement ColumnHeaderRow => columnHeaderRow;
    public VisualElement Content => content;

    public InfoPanel(VisualElement root)
    {
        this.root = root;

        widgetHeader = new WidgetHeader(root);
        widgetHeader.SetSettingsTooltip("Table Settings");

        header = widgetHeader.Root;
        columnHeaderRow = root.Q<VisualElement>("column-header-row");
        contentScroll = root.Q<ScrollView>("content-scroll");
        content = root.Q<VisualElement>("content");
        root.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);

        // Ignoring picking means the tooltip never receives pointer events itself; it starts
        // hidden and is added as the last child of root.
        columnTooltip = new Label
        {
            pickingMode = PickingMode.Ignore
        };
        columnTooltip.AddToClassList("info-column-tooltip");
        columnTooltip.style.display = DisplayStyle.None;
        root.Add(columnTooltip);

        // Missing elements are only logged; construction continues, and the geometry callbacks
        // below are registered only for elements that were found.
        ValidateElements();

        if (contentScroll?.contentViewport != null)
        {
            contentScroll.contentViewport.RegisterCallback<GeometryChangedEvent>(OnContentViewportGeometryChanged);
        }

        if (content != null)
        {
            content.RegisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
        }
    }

    public void SetTitle(string value)
    {
        widgetHeader.SetTitle(value);
    }

    public void ApplyHeaderSettings(WidgetHeaderSettings settings)
    {
        widgetHeader.ApplySettings(settings);
    }

    private void ValidateElements()
    {
        if (columnHeaderRow == null)
        {
            Debug.LogError("InfoPanel: Could not find 'column-header-row'.");
        }

        if (contentScroll == null)
        {
            Debug.LogError("InfoPanel: Could not find 'content-scroll'.");
        }

        if (content == null)
        {
            Debug.LogError("InfoPanel: Could not find 'content'.");
        }
    }

    public void AddColumnHeader(string text, FieldDisplayConfig config, string tooltip = null)
    {
        var label = new Label(text);
        // Naming the label after the field id lets SetColumnWidth, MeasureColumnContentWidth and
        // similar methods find it with Q<Label>(fieldId).
        label.name = config.FieldId;
        label.AddToClassList("info-column-header");
        label.style.flexGrow = 0f; // do not fill width
        label.style.flexShrink = 1f; // allow shrinking if needed
        label.style.marginLeft = 0f;

        // A blank tooltip falls back to the header text.
        RegisterColumnHeaderHover(label, config.FieldId, string.IsNullOrWhiteSpace(tooltip) ? text : tooltip);
        columnHeaderRow.Add(label);
    }

    public void AddRow(InfoPanelElement row)
    {
        if (row == null)
        {
            return;
        }

        // Each cell reports hover with the same field id as its column's header.
        foreach (InfoFieldElement field in row.Fields)
        {
            RegisterColumnHover(field, field.Config.FieldId);
        }

        content.Add(row);
    }

    public void ClearColumnHeaders()
    {
        // Hover is cleared before the labels are removed, so listeners receive null rather than
        // keeping an id whose header is gone.
        SetHoveredColumn(null);
        HideColumnTooltip();
        columnHeaderRow.Clear();
    }

    private void RegisterColumnHeaderHover(Label label, string fieldId, string tooltip)
    {
        label.RegisterCallback<PointerEnterEvent>(_ =>
        {
            SetHoveredColumn(fieldId);
            ShowColumnTooltip(tooltip, label);
        });

        label.RegisterCallback<PointerLeaveEvent>(_ =>
        {
            // Clears only while this column is still the hovered one, so an enter on another
            // column that arrived first is not undone.
            if (hoveredColumnId == fieldId)
            {
                SetHoveredColumn(null);
            }

            HideColumnTooltip();
        });
    }

    private void RegisterColumnHover(VisualElement element, string fieldId)
    {
        element.RegisterCallback<PointerEnterEvent>(_ => SetHoveredColumn(fieldId));
        element.RegisterCallback<PointerLeaveEvent>(_ =>
        {
            if (hoveredColumnId == fieldId)
            {
                SetHoveredColumn(null);
            }
        });
    }

    private void OnPointerLeave(PointerLeaveEvent evt)
    {
        SetHoveredColumn(null);
        HideColumnTooltip();
    }

    private void ShowColumnTooltip(string text, VisualElement source)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        columnTooltip.text = text;
        // The tooltip is first placed at the header's top-left corner but kept invisible until its
        // size is known.
        columnTooltipAnchor = root.WorldToLocal(new Vector2(source.worldBound.xMin, source.worldBound.yMin));
        columnTooltip.style.left = columnTooltipAnchor.x;
        columnTooltip.style.top = columnTooltipAnchor.y;
        columnTooltip.style.visibility = Visibility.Hidden;
        columnTooltip.style.display = DisplayStyle.Flex;
        columnTooltip.BringToFront();
        // Positioning waits for a later scheduler tick so the tooltip's resolved width and height
        // reflect its new text.
        columnTooltip.schedule.Execute(PositionColumnTooltipAboveHeader).ExecuteLater(1);
    }

    private void HideColumnTooltip()
    {
        columnTooltip.style.visibility = Visibility.Hidden;
        columnTooltip.style.display = DisplayStyle.None;
    }

    private void PositionColumnTooltipAboveHeader()
    {
        // Skips if the tooltip was hidden again before this deferred call ran.
        if (columnTooltip.resolvedStyle.display == DisplayStyle.None)
        {
            return;
        }

        float rootWidth = root.resolvedStyle.width;
        float rootHeight = root.resolvedStyle.height;
        float tooltipWidth = columnTooltip.resolvedStyle.width;
        float tooltipHeight = columnTooltip.resolvedStyle.height;

        // NaN sizes mean layout has not resolved yet; the tooltip then stays invisible.
        if (float.IsNaN(rootWidth) || float.IsNaN(rootHeight) || float.IsNaN(tooltipWidth) || float.IsNaN(tooltipHeight))
        {
            return;
        }

        // Keeps the tooltip inside root horizontally and places it 4 px above the header, clamped
        // inside root vertically. Example: anchor y 30 and tooltip height 20 give top 6; anchor y
        // 10 gives -14, clamped to 0.
        float left = Mathf.Clamp(columnTooltipAnchor.x, 0f, Mathf.Max(0f, rootWidth - tooltipWidth));
        float top = columnTooltipAnchor.y - tooltipHeight - 4f;
        columnTooltip.style.left = left;
        columnTooltip.style.top = Mathf.Clamp(top, 0f, Mathf.Max(0f, rootHeight - tooltipHeight));
        columnTooltip.style.visibility = Visibility.Visible;
    }

    private void SetHoveredColumn(string fieldId)
    {
        // Deduplicates so ColumnHoverChanged fires only on an actual change.
        if (hoveredColumnId == fieldId)
        {
            return;
        }

        hoveredColumnId = fieldId;
        ColumnHoverChanged?.Invoke(fieldId);
    }

    public void SetColumnWidth(string fieldId, float width)
    {
        // The header and each row's cell for this field get the same fixed width so the column
        // lines up; rows without the field are skipped.
        var headerLabel = columnHeaderRow.Q<Label>(fieldId);
        if (headerLabel != null)
        {
            headerLabel.style.width = width;
            headerLabel.style.flexGrow = 0f;
            headerLabel.style.flexShrink = 1f;
        }

        foreach (var rowElement in content.Children())
        {
            var row = rowElement as InfoPanelElement;
            if (row == null) continue;

            var field = row.GetField(fieldId);
            if (field != null)
            {
                field.style.width = width;
                field.style.flexGrow = 0f;
                field.style.flexShrink = 1f;
            }
        }
    }


    public void SetColumnDataAlignment(string fieldId, TableColumnAlignment alignment)
    {
        TextAnchor textAnchor = GetTextAlignment(alignment);

        foreach (var rowElement in content.Children())
        {
            var row = rowElement as InfoPanelElement;
            if (row == null)
            {
                continue;
            }

            var field = row.GetField(fieldId);
            if (field != null)
            {
                field.SetTextAlignment(textAnchor);
            }
        }
    }

    public void SetColumnHeaderAlignment(TableColumnAlignment alignment)
    {
        TextAnchor textAnchor = GetTextAlignment(alignment);

        foreach (var child in columnHeaderRow.Children())
        {
            var label = child as Label;
            if (label != null)
            {
                label.style.unityTextAlign = textAnchor;
            }
        }
    }

    private TextAnchor GetTextAlignment(TableColumnAlignment alignment)
    {
        switch (alignment)
        {
            case TableColumnAlignment.Left: return TextAnchor.MiddleLeft;
            case TableColumnAlignment.Center: return TextAnchor.MiddleCenter;
            case TableColumnAlignment.Right: return TextAnchor.MiddleRight;
            // Any other enum value falls back to left alignment.
            default: return TextAnchor.MiddleLeft;
        }
    }

    public float MeasureColumnContentWidth(string fieldId)
    {
        float headerWidth = 0f;
        float maxValueWidth = 0f;

        var headerLabel = columnHeaderRow.Q<Label>(fieldId);
        if (headerLabel != null)
        {
            // Header and values are measured at natural size; NaN or infinite results are ignored
            // and count as 0.
            Vector2 size = headerLabel.MeasureTextSize(
                headerLabel.text,
                0f,
                VisualElement.MeasureMode.Undefined,
                0f,
                VisualElement.MeasureMode.Undefined);

            if (!float.IsNaN(size.x) && !float.IsInfinity(size.x))
            {
                headerWidth = Mathf.Max(0f, size.x);
            }
        }

        foreach (var rowElement in content.Children())
        {
            var row = rowElement as InfoPanelElement;
            if (row == null) continue;

            var field = row.GetField(fieldId);
            if (field != null)
            {
                float width = field.GetContentWidth();
                if (!float.IsNaN(width) && !float.IsInfinity(width))
                {
                    maxValueWidth = Mathf.Max(maxValueWidth, width);
                }
            }
        }

        // Adds 8 px of room to the header text and 12 px to the widest value. Example: header 40
        // and widest value 50 give max(48, 62) = 62; with no rows the result is header + 8.
        return Mathf.Max(headerWidth + 8f, maxValueWidth + 12f);
    }

    public void SetColumnSpacing(float spacing)
    {
        int headerCount = columnHeaderRow.childCount;

        for (int i = 0; i < headerCount; i++)
        {
            // Every child gets a right margin except the last, so spacing sits only between
            // columns. Example: 3 headers with spacing 10 get 10, 10, 0.
            columnHeaderRow[i].style.marginRight = (i < headerCount - 1) ? spacing : 0f;
        }

        foreach (var rowElement in content.Children())
        {
            var row = rowElement as InfoPanelElement;

            if (row != null)
            {
                int count = row.childCount;

                for (int i = 0; i < count; i++)
                {
                    // Rows follow the same rule by child index, counting all children of the row.
                    row[i].style.marginRight = (i < count - 1) ? spacing : 0f;
                }
            }
        }
    }

    public void SetRowWidth(float contentWidth, float horizontalPadding)
    {
        foreach (var child in content.Children())
        {
            var row = child as InfoPanelElement;
            if (row != null)
            {
                row.style.paddingLeft = horizontalPadding;
                row.style.paddingRight = horizontalPadding;

                // Example: content width 300 with padding 8 gives 316 for each row and for
                // preferredTableWidth.
                float totalWidth = contentWidth + (horizontalPadding * 2f);
                preferredTableWidth = totalWidth;

                row.style.width = totalWidth;
                row.style.maxWidth = totalWidth;
            }
        }

        // The viewport constraint can then lower these widths when the viewport is narrower.
        ApplyViewportWidthConstraint();

        // Schedule a check one frame later to determine if scroller is needed
        contentScroll.horizontalScrollerVisibility = ScrollerVisibility.Auto;
        contentScroll.schedule.Execute(UpdateHorizontalScrollerVisibility).ExecuteLater(1);
    }

    public void SetColumnHeaderWidth(float contentWidth, float horizontalPadding)
    {
        // Uses the same total as SetRowWidth, so the header row and data rows line up when called
        // with the same arguments.
        float totalWidth = contentWidth + (horizontalPadding * 2f);
        preferredTableWidth = totalWidth;

        columnHeaderRow.style.width = totalWidth;
        columnHeaderRow.style.maxWidth = totalWidth;
        columnHeaderRow.style.paddingLeft = horizontalPadding;
        columnHeaderRow.style.paddingRight = horizontalPadding;
        columnHeaderRow.style.alignSelf = Align.Center;
        ApplyViewportWidthConstraint();
    }

    public void SetHeaderWidth(float contentWidth, float horizontalPadding)
    {
        // The widget header gets the same total width, padding and centering as the column header
        // row.
        float totalWidth = contentWidth + (horizontalPadding * 2f);
        preferredTableWidth = totalWidth;

        header.style.width = totalWidth;
        header.style.maxWidth = totalWidth;
        header.style.paddingLeft = horizontalPadding;
        header.style.paddingRight = horizontalPadding;
        header.style.alignSelf = Align.Center;
        ApplyViewportWidthConstraint();
    }

    private void OnContentViewportGeometryChanged(GeometryChangedEvent evt)
    {
        if (root == null || header == null || columnHeaderRow == null)
        {
            return;
        }

        // A zero-width root or viewport means layout is not ready, so centering is skipped.
        if (root.worldBound.width <= 0f || evt.newRect.width <= 0f)
        {
            return;
        }

        // Shifts the header and column header row by the gap between the viewport's center and the
        // panel's center. Example: root 0 to 400 (center 200) and viewport 0 to 390 (center 195)
        // give left = -5.
        float panelCenterX = root.worldBound.xMin + (root.worldBound.width * 0.5f);
        float viewportCenterX = contentScroll.contentViewport.worldBound.xMin + (contentScroll.contentViewport.worldBound.width * 0.5f);
        float centeredLeft = viewportCenterX - panelCenterX;

        header.style.left = centeredLeft;
        columnHeaderRow.style.left = centeredLeft;
        ApplyViewportWidthConstraint();
    }

    private void ApplyViewportWidthConstraint()
    {
        // Nothing to constrain until a width setter has stored a positive table width and the
        // viewport exists.
        if (preferredTableWidth <= 0f || contentScroll?.contentViewport == null)
        {
            return;
        }

        float viewportWidth = contentScroll.contentViewport.resolvedStyle.width;
        if (viewportWidth <= 0f || float.IsNaN(viewportWidth) || float.IsInfinity(viewportWidth))
        {
            return;
        }

        // Leaves at least 2 px of slack below the viewport width. Example: viewport 300.7 floors
        // to 300, giving 298; a table of 316 is cut to 298, and one of 250 keeps 250.
        float maxAllowedWidth = Mathf.Max(0f, Mathf.Floor(viewportWidth) - 2f);
        float constrainedWidth = Mathf.Min(preferredTableWidth, maxAllowedWidth);

        header.style.maxWidth = constrainedWidth;
        columnHeaderRow.style.maxWidth = constrainedWidth;

        foreach (var child in content.Children())
        {
            // Rows get equal min, width and max so they neither stretch nor shrink away from the
            // constrained width.
            if (child is InfoPanelElement row)
            {
                row.style.minWidth = constrainedWidth;
                row.style.width = constrainedWidth;
                row.style.maxWidth = constrainedWidth;
            }
        }
    }

    private void UpdateHorizontalScrollerVisibility()
    {
        if (contentScroll?.horizontalScroller == null)
        {
            return;
        }

        // The range is how far content overflows the viewport; 2 px or less hides the scroller,
        // the same 2 px as the slack left by ApplyViewportWidthConstraint.
        float range = contentScroll.horizontalScroller.highValue - contentScroll.horizontalScroller.lowValue;
        // range < threshold means scrolling not needed
        contentScroll.horizontalScrollerVisibility = (range <= 2f)
            ? ScrollerVisibility.Hidden
            : ScrollerVisibility.Auto;
    }

    private void OnContentGeometryChanged(GeometryChangedEvent evt)
    {
        // Position-only changes are ignored; a size change re-applies the width constraint and
        // scroller check one tick later.
        if (Mathf.Approximately(evt.oldRect.width, evt.newRect.width) &&
            Mathf.Approximately(evt.oldRect.height, evt.newRect.height))
        {
            return;
        }

        contentScroll.schedule.Execute(() =>
        {
            ApplyViewportWidthConstraint();
            UpdateHorizontalScrollerVisibility();
        }).ExecuteLater(1);
    }
    
    public float MeasureHeaderTextWidth(string value)
    {
        // Measures with the first header label's text style; returns 0 when there are no header
        // labels.
        foreach (var child in columnHeaderRow.Children())
        {
            var label = child as Label;
            if (label != null)
            {
                Vector2 size = label.MeasureTextSize(
                    value,
                    0f,
                    VisualElement.MeasureMode.Undefined,
                    0f,
                    VisualElement.MeasureMode.Undefined);

                return size.x;
            }
        }

        return 0f;
    }

    public float MeasureValueTextWidth(string value)
    {
        // Measures with the first InfoFieldElement found in the rows; returns 0 when there is
        // none.
        foreach (var rowElement in content.Children())
        {
            var row = rowElement as InfoPanelElement;
            if (row != null)
            {
                foreach (var fieldElement in row.Children())
                {
                    var field = fieldElement as InfoFieldElement;
                    if (field != null)
                    {
                        return field.GetContentWidth(value);
                    }
                }
            }
        }

        return 0f;
    }

    public void SetRowSpacing(float spacing)
    {
        // Negative spacing becomes 0. The header row gets spacing below it only when rows exist,
        // and every row but the last gets it. Example: 3 rows with spacing 4 get 4, 4, 0.
        spacing = Mathf.Max(0f, spacing);
        int rowCount = content.childCount;

        columnHeaderRow.style.marginBottom = rowCount > 0 ? spacing : 0f;

        for (int i = 0; i < rowCount; i++)
        {
            content[i].style.marginBottom = (i < rowCount - 1) ? spacing : 0f;
        }
    }

}
