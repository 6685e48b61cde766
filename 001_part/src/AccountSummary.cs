/// <summary>
/// Holds a player's ID and display name, plus an assignment flag.
/// </summary>
public class AccountSummary
{
    public string PlayerId { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public bool IsAssigned { get; set; }
}
