/*
 * Groups all printings of one card under its OracleID, holding one CardVersion per CatalogID with
 * case-insensitive matching.
 */
using System;
using System.Collections.Generic;

public class CardSource {
  private readonly Dictionary<string, CardVersion> cardVersions =
    new Dictionary<string, CardVersion>(StringComparer.OrdinalIgnoreCase);

  public string OracleID { get; }
  public string CardName { get; }
  public IReadOnlyCollection<CardVersion> CardVersions => cardVersions.Values;

  public CardSource(string oracleID, string cardName) {
    if (string.IsNullOrWhiteSpace(oracleID))
      throw new ArgumentException("An OracleID is required.", nameof(oracleID));

    OracleID = oracleID;
    CardName = cardName ?? string.Empty;
  }

  internal CardVersion GetOrCreateVersion(string catalogID) {
    if (string.IsNullOrWhiteSpace(catalogID))
      throw new ArgumentException("A CatalogID is required.", nameof(catalogID));

    // Repeated calls with the same CatalogID, in any letter case, return the version created
    // first. Each catalog entry therefore maps to one shared object owned by this source.
    if (!cardVersions.TryGetValue(catalogID, out CardVersion cardVersion)) {
      cardVersion = new CardVersion(catalogID, this);
      cardVersions.Add(catalogID, cardVersion);
    }

    return cardVersion;
  }
}
