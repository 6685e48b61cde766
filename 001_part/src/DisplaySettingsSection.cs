/*
 * Builds a settings section made of a title label and an empty content container, both styled
 * through USS class names; no controls are placed in the content area here.
 */
using UnityEngine.UIElements;

public class DisplaySettingsSection : WidgetSettingsSection
{
    public override string Title => "Display";

    public override VisualElement CreateElement()
    {
        VisualElement section = new VisualElement();
        section.AddToClassList("widget-settings-section");

        Label title = new Label(Title);
        title.AddToClassList("widget-settings-section-title");
        section.Add(title);

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        section.Add(content);

        return section;
    }
}
