/*
 * Holds the card and spacing sizes for the deck widget. Only CardWidth is settable; card height
 * and strides are derived from it. For the default width of 140, the height is 196, the column
 * stride 148 and the row stride 204.
 */
using UnityEngine;

public class DeckWidgetLayoutMetrics
{
    public float CardHeight => CardWidth * 1.4f;
    public float CardHorizontalMargin => 4f;
    public float CardRowSpacing => 8f;
    public float CardWidth { get; set; } = 140f;
    public float ContentPadding => 8f;
    public float EmptyContentWidth => 260f;
    public float EmptyContentHeight => 64f;
    public float SectionHeadingHeight => 24f;
    public float SectionSpacing => 16f;
    public float CardColumnStride => CardWidth + CardHorizontalMargin * 2f;
    public float CardRowStride => CardHeight + CardRowSpacing;
}
