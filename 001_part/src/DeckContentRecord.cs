/// <summary>
/// A deck's ID, name, optional tile ID and net-deck flag, filled by column alias.
/// </summary>
public class DeckContentRecord
{
    public string DeckId { get; set; } = string.Empty;
    public string DeckName { get; set; } = string.Empty;
    public int? DeckTileID { get; set; }
    public bool IsNetDeck { get; set; }
}
