/// <summary>
/// Significance and view levels share numbers 1–3, so they compare numerically.
/// </summary>
public enum WhatsNewSignificance
{
    NewFeature = 1,
    SignificantChange = 2,
    MinorChange = 3
}

public enum WhatsNewViewLevel
{
    None = 0,
    Features = 1,
    Significant = 2,
    All = 3
}
