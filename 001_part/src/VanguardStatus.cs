/// <summary>
/// Enumerates three Vanguard statuses: None, which is the default, Active and Lifetime.
/// </summary>
public enum VanguardStatus
{
    None,
    Active,
    Lifetime,
}
