/*
 * Gives each info display type a default preferred width and text alignment, then merges those
 * defaults with optional per-field and per-user overrides into concrete column sizing. Resolve
 * produces min, preferred and max widths plus a width behavior. In each, the user override beats
 * the field override, which beats the type default. ApplyPreferredWidth then turns that result and
 * a measured content width into one final width. ResolveAlignment uses the same precedence for
 * alignment, and Get builds a new definition on every call.
 */
using UnityEngine;

/// <summary>
/// Default sizing and alignment for one display type; a PreferredWidth left at 0 is raised to the
/// resolved minimum by Resolve.
/// </summary>
public class InfoDisplayDefinition
{
    public float PreferredWidth { get; set; }
    public TableColumnAlignment DefaultAlignment { get; set; }
    /// <summary>
    /// Get never sets this, so every type defaults to growing past its preferred width when its
    /// content is wider.
    /// </summary>
    public PreferredWidthBehavior PreferredWidthBehavior { get; set; } = PreferredWidthBehavior.ExpandToContent;
}

public class InfoDisplayDefinitions : MonoBehaviour
{
    public InfoDisplayDefinition Get(InfoDisplayType type)
    {
        switch (type)
        {
            case InfoDisplayType.ShortText:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 52f,
                    DefaultAlignment = TableColumnAlignment.Left
                };

            case InfoDisplayType.LongText:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 80f,
                    DefaultAlignment = TableColumnAlignment.Left
                };

            case InfoDisplayType.ShortNumber:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 20f,
                    DefaultAlignment = TableColumnAlignment.Right
                };

            // LongNumber, Percentage and Image set no PreferredWidth, so it stays 0 and their
            // width comes from the minimum and, under ExpandToContent, from measured content.
            case InfoDisplayType.LongNumber:
                return new InfoDisplayDefinition
                {
                    DefaultAlignment = TableColumnAlignment.Right
                };

            case InfoDisplayType.Percentage:
                return new InfoDisplayDefinition
                {
                    DefaultAlignment = TableColumnAlignment.Right
                };

            case InfoDisplayType.Boolean:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 30f,
                    DefaultAlignment = TableColumnAlignment.Center
                };

            case InfoDisplayType.Date:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 83f,
                    DefaultAlignment = TableColumnAlignment.Right
                };

            case InfoDisplayType.Time:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 72f,
                    DefaultAlignment = TableColumnAlignment.Right
                };

            case InfoDisplayType.DateTime:
                return new InfoDisplayDefinition
                {
                    PreferredWidth = 146f,
                    DefaultAlignment = TableColumnAlignment.Center
                };

            case InfoDisplayType.Image:
                return new InfoDisplayDefinition
                {
                    DefaultAlignment = TableColumnAlignment.Center
                };

            // Unlisted types get width 0, the default TableColumnAlignment value and
            // ExpandToContent.
            default:
                return new InfoDisplayDefinition();
        }
    }

    public ResolvedFieldWidth Resolve(
        InfoDisplayType type,
        FieldWidthOverride fieldOverride,
        FieldWidthOverride userOverride,
        float absoluteMinWidth,
        float absoluteMaxWidth)
    {
        var definition = Get(type);

        // Negative minimums become 0 and a maximum below the minimum is raised to it, so the Clamp
        // calls below always get a valid range.
        absoluteMinWidth = Mathf.Max(0f, absoluteMinWidth);
        absoluteMaxWidth = Mathf.Max(absoluteMinWidth, absoluteMaxWidth);

        // Each value falls back from user override to field override to the default; a null
        // override object and a null property both fall through.
        float minWidth =
            userOverride?.MinWidth
            ?? fieldOverride?.MinWidth
            ?? absoluteMinWidth;

        float preferredWidth =
            userOverride?.PreferredWidth
            ?? fieldOverride?.PreferredWidth
            ?? definition.PreferredWidth;

        float maxWidth =
            userOverride?.MaxWidth
            ?? fieldOverride?.MaxWidth
            ?? absoluteMaxWidth;

        PreferredWidthBehavior behavior =
            userOverride?.Behavior
            ?? fieldOverride?.Behavior
            ?? definition.PreferredWidthBehavior;

        // Order matters: min is bounded first, max is then kept at or above min, and preferred
        // lands between them. Example: ShortText (52) with limits 40..200 and a user MaxWidth of
        // 30 gives max 40 and preferred 40.
        minWidth = Mathf.Clamp(minWidth, absoluteMinWidth, absoluteMaxWidth);
        maxWidth = Mathf.Clamp(maxWidth, minWidth, absoluteMaxWidth);
        preferredWidth = Mathf.Clamp(preferredWidth, minWidth, maxWidth);

        return new ResolvedFieldWidth
        {
            MinWidth = minWidth,
            PreferredWidth = preferredWidth,
            MaxWidth = maxWidth,
            Behavior = behavior
        };
    }

    public float ApplyPreferredWidth(ResolvedFieldWidth resolvedWidth, float measuredContentWidth)
    {
        // A NaN or infinite measurement is treated as the preferred width, so every behavior then
        // yields the preferred width before clamping.
        if (float.IsNaN(measuredContentWidth) || float.IsInfinity(measuredContentWidth))
        {
            measuredContentWidth = resolvedWidth.PreferredWidth;
        }

        float targetWidth;
        switch (resolvedWidth.Behavior)
        {
            case PreferredWidthBehavior.Fixed:
                targetWidth = resolvedWidth.PreferredWidth;
                break;

            case PreferredWidthBehavior.ExpandToContent:
                // Example: preferred 52 and measured 70 give 70; measured 30 gives 52.
                targetWidth = Mathf.Max(resolvedWidth.PreferredWidth, measuredContentWidth);
                break;

            case PreferredWidthBehavior.ContractToContent:
                // Example: preferred 52 and measured 30 give 30, which the final clamp may raise
                // back to MinWidth.
                targetWidth = Mathf.Min(resolvedWidth.PreferredWidth, measuredContentWidth);
                break;

            case PreferredWidthBehavior.FitContent:
                targetWidth = measuredContentWidth;
                break;

            default:
                targetWidth = resolvedWidth.PreferredWidth;
                break;
        }

        return Mathf.Clamp(targetWidth, resolvedWidth.MinWidth, resolvedWidth.MaxWidth);
    }

    public TableColumnAlignment ResolveAlignment(
        InfoDisplayType type,
        TableColumnAlignment? fieldOverride,
        TableColumnAlignment? userOverride)
    {
        // Same precedence as Resolve: user, then field, then the type default.
        return userOverride
            ?? fieldOverride
            ?? Get(type).DefaultAlignment;
    }
}
