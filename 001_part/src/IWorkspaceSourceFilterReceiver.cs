/// <summary>
/// Reports whether a given workspace source is enabled for this receiver.
/// </summary>
public interface IWorkspaceSourceFilterReceiver
{
    bool IsWorkspaceSourceEnabled(IWorkspaceSource source);
}
