/// <summary>
/// One card entry in a deck: card ID, section name and count.
/// </summary>
public class DeckContentCardRecord
{
    public int ArenaID { get; set; }
    public string Section { get; set; } = string.Empty;
    public int Quantity { get; set; }
}
