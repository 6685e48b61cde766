/// <summary>
/// Two membership tiers: Free, which is the default value 0, and Gold.
/// </summary>
public enum MembershipTier
{
    Free,
    Gold
}
