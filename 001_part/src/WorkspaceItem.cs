/*
 * UI Toolkit element that wraps a single inner "content" container, tagged with the workspace-item
 * and workspace-item__content USS classes, and sizes itself through inline style.
 */
using UnityEngine.UIElements;

public class WorkspaceItem : VisualElement
{
    public string ItemId { get; }
    public VisualElement Content { get; }

    public WorkspaceItem(string itemId)
    {
        ItemId = itemId;

        AddToClassList("workspace-item");

        Content = new VisualElement
        {
            name = "content"
        };
        Content.AddToClassList("workspace-item__content");

        Add(Content);
    }

    public void SetContent(VisualElement content)
    {
        // Clearing first keeps the container down to the one new child.
        Content.Clear();
        Content.Add(content);
    }

    public void SetSize(Length width, Length height)
    {
        style.width = width;
        style.height = height;
    }
}
