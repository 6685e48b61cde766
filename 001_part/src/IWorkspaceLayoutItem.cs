/// <summary>
/// Exposes a workspace item, its config and its size request for layout.
/// </summary>
public interface IWorkspaceLayoutItem
{
    WorkspaceItemConfig ItemConfig { get; }

    WorkspaceItem WorkspaceItem { get; }

    WorkspaceItemSizeRequest SizeRequest { get; }
}
