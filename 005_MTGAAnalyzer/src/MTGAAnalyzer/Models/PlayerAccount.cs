/*
 * Holds one account's id, name and four wildcard counts, each nullable so an unset count stays
 * null.
 */
namespace MTGAAnalyzer.Models;

public class PlayerAccount
{
    public string PlayerId { get; set; } = "";
    public string PlayerName { get; set; } = "";

    public int? WildCardCommons { get; set; }
    public int? WildCardUnCommons { get; set; }
    public int? WildCardRares { get; set; }
    public int? WildCardMythics { get; set; }
}
