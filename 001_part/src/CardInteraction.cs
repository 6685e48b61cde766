/*
 * Immutable record of a user interaction with a card from some source, validated when it is
 * constructed. A source is required, plus either a card version or a non-blank display title, and
 * a face index must not be negative.
 */
using System;

public sealed class CardInteraction {
  public ICardInteractionSource Source { get; }
  public CardVersion CardVersion { get; }
  public Card Card { get; }
  public int? FaceIndex { get; }
  public string DisplayTitle { get; }

  public CardInteraction(
    ICardInteractionSource source,
    CardVersion cardVersion,
    Card card = null,
    int? faceIndex = null,
    string displayTitle = null) {
    Source = source ?? throw new ArgumentNullException(nameof(source));

    if (cardVersion == null && string.IsNullOrWhiteSpace(displayTitle)) {
      throw new ArgumentException(
        "A card version or display title is required.", nameof(cardVersion));
    }

    CardVersion = cardVersion;
    // A supplied card must point to this same CardVersion, so Card and CardVersion can never
    // disagree.
    if (card != null && card.CardVersion != cardVersion) {
      throw new ArgumentException(
        "The card must reference the supplied card version.", nameof(card));
    }

    if (faceIndex.HasValue && faceIndex.Value < 0) {
      throw new ArgumentOutOfRangeException(
        nameof(faceIndex), "Face index cannot be negative.");
    }

    FaceIndex = faceIndex;
    DisplayTitle = displayTitle;
    Card = card;
  }
}
