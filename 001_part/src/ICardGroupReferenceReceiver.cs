/// <summary>
/// Receives a card group reference together with the workspace source that supplied it.
/// </summary>
public interface ICardGroupReferenceReceiver
{
    void SetCardGroupReference(IWorkspaceSource source, CardGroupReference reference);
}
