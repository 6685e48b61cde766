/*
 * Wraps one CardVersion as a distinct card instance with its own fresh GUID, so two copies of the
 * same printing can be told apart.
 */
using System;

public class Card {
  public string InstanceID { get; }
  public CardSource CardSource => CardVersion.CardSource;
  public CardVersion CardVersion { get; }

  public Card(CardVersion cardVersion) {
    if (cardVersion == null) throw new ArgumentNullException(nameof(cardVersion));
    InstanceID = Guid.NewGuid().ToString();
    CardVersion = cardVersion;
  }
}
