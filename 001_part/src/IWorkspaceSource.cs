/// <summary>
/// Identifies a workspace source by ID and by display name.
/// </summary>
public interface IWorkspaceSource
{
    string SourceId { get; }

    string SourceName { get; }
}
