/// <summary>
/// Immutable lookup result: whether a card is a signature card, and its holder.
/// </summary>
public sealed class CardCommunityInfo {
  public bool IsSignature { get; }
  public string SignatureHolder { get; }

  public CardCommunityInfo(bool isSignature, string signatureHolder) {
    IsSignature = isSignature;
    SignatureHolder = signatureHolder;
  }
}
