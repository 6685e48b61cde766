/// <summary>
/// Enumerates badge designs, including four Rated tiers from Common through Mythic.
/// </summary>
public enum BadgeDesign
{
    Verified,
    Gold,
    Vanguard,
    RatedCommon,
    RatedUncommon,
    RatedRare,
    RatedMythic,
}
