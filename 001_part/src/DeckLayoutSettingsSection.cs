/*
 * Builds a UI Toolkit settings section with a radio group for choosing a deck layout of
 * Horizontal, Vertical or Grid. Each radio index maps to the same position in the layouts array. A
 * selection writes the mapped layout into the shared workspace settings and calls onChanged, but
 * only if the layout actually changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Deck-specific layout settings section.
/// </summary>
public class DeckLayoutSettingsSection : WidgetSettingsSection
{
    public override string Title => "Layout";

    /// <summary>
    /// The order here must match the radio labels built in CreateElement, because the selected
    /// index is used directly as a position in this array.
    /// </summary>
    private readonly MultiCardViewerLayout[] layouts = new[]
    {
        MultiCardViewerLayout.Horizontal,
        MultiCardViewerLayout.Vertical,
        MultiCardViewerLayout.Grid
    };
    private readonly Action onChanged;
    private readonly MultiCardViewerWorkspaceSettings settings;

    public DeckLayoutSettingsSection(MultiCardViewerWorkspaceSettings settings, Action onChanged)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.onChanged = onChanged;
    }

    public override VisualElement CreateElement()
    {
        VisualElement section = new VisualElement();
        section.AddToClassList("widget-settings-section");

        Label titleLabel = new Label(Title);
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.AddToClassList("widget-settings-section-title");
        section.Add(titleLabel);

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        content.style.flexDirection = FlexDirection.Column;
        content.style.alignItems = Align.Stretch;
        section.Add(content);

        // If the stored layout is not in the array, the Grid button (index 2) is shown as
        // selected, but settings are left unchanged.
        int selectedIndex = Array.IndexOf(layouts, settings.Layout);
        if (selectedIndex < 0)
        {
            selectedIndex = Array.IndexOf(layouts, MultiCardViewerLayout.Grid);
        }

        RadioButtonGroup layoutGroup = new RadioButtonGroup(
            null,
            new List<string>
            {
                "Horizontal",
                "Vertical",
                "Grid"
            });
        layoutGroup.AddToClassList("first-strike-radio-group");
        layoutGroup.AddToClassList("deck-layout-radio-group");
        layoutGroup.style.width = Length.Percent(100);
        layoutGroup.style.minWidth = 0;
        layoutGroup.style.maxWidth = Length.Percent(100);
        layoutGroup.style.marginLeft = 0;
        // Setting the initial value without notifying keeps the change callback from firing while
        // the section is built.
        layoutGroup.SetValueWithoutNotify(selectedIndex);
        content.Add(layoutGroup);

        layoutGroup.RegisterValueChangedCallback(evt =>
        {
            int index = evt.newValue;
            // An index outside the array, such as -1 for no selection, puts the selection back to
            // the last valid index.
            if (index < 0 || index >= layouts.Length)
            {
                layoutGroup.SetValueWithoutNotify(selectedIndex);
                return;
            }

            // selectedIndex is captured by this callback, so updating it here makes later reverts
            // return to the most recent valid choice.
            selectedIndex = index;
            if (settings.Layout == layouts[index])
            {
                return;
            }

            settings.Layout = layouts[index];
            onChanged?.Invoke();
        });

        return section;
    }
}
