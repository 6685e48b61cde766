/// <summary>
/// Receives a selected card version along with the workspace source it came from.
/// </summary>
public interface ICardSelectionReceiver
{
    void SetCardSelection(IWorkspaceSource source, CardVersion cardVersion);
}
