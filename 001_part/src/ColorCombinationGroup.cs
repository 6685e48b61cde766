/// <summary>
/// Groups color combinations by count, from Colorless (0) to FiveColor (5).
/// </summary>
public enum ColorCombinationGroup
{
    Colorless,
    MonoColor,
    TwoColor,
    ThreeColor,
    FourColor,
    FiveColor
}
