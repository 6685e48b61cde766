/// <summary>
/// Enumerates three access groups: AlphaAccess, AlphaLight and AlphaTester.
/// </summary>
public enum AccessGroup
{
    AlphaAccess,
    AlphaLight,
    AlphaTester
}
