/// <summary>
/// Two polling modes, Active and Dormant; Active is the default value.
/// </summary>
public enum PollMode
{
    Active,
    Dormant
}
