/// <summary>
/// An immutable card search hit that carries oracle and catalog IDs, the card name and its colors
/// text.
/// </summary>
public sealed class CardSearchResult
{
    public string OracleID { get; }

    public string CatalogID { get; }

    public string CardName { get; }

    public string Colors { get; }

    public CardSearchResult(
        string oracleID,
        string catalogID,
        string cardName,
        string colors = null)
    {
        OracleID = oracleID;
        CatalogID = catalogID;
        CardName = cardName;
        // A null colors argument becomes an empty string, so Colors is never null.
        Colors = colors ?? string.Empty;
    }
}
