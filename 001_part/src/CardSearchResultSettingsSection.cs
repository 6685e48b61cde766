public class CardSearchResultSettingsSection : ListDisplaySettingsSection
{
    /// <summary>
    /// Spacing starts at 2 (the widget's default) and ranges 0 to 16. The Gold hint shows only while the caller's maximum
    /// is below 100; pass 100 or more to hide it.
    /// </summary>
    public CardSearchResultSettingsSection(
        CardSearchWorkspaceSettings settings,
        int minimum,
        int maximum,
        System.Action onChanged)
        : base(
            "Number of Results to Display",
            settings.RecordLimit,
            minimum,
            maximum,
            settings.ResultSpacingOverride,
            UnityEngine.Mathf.RoundToInt(2f),
            UnityEngine.Mathf.CeilToInt(0f),
            UnityEngine.Mathf.FloorToInt(16f),
            maximum < MembershipMGR.MaximumQueryResults ? "Gold access allows up to 100 results" : null,
            value => settings.RecordLimit = value,
            value => settings.ResultSpacingOverride = value,
            onChanged)
    {
    }
}
