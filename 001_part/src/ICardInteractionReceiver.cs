/// <summary>
/// Receives card preview, end-of-preview and select calls, and can be told to clear state tied to a
/// workspace source.
/// </summary>
public interface ICardInteractionReceiver
{
    void PreviewCard(CardInteraction interaction);

    void EndPreview(CardInteraction interaction);

    void SelectCard(CardInteraction interaction);

    void ClearCardInteractionSource(IWorkspaceSource source);
}
