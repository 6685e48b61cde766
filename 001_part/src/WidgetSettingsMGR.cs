/*
 * Builds widget settings UI with Unity UI Toolkit. A WidgetSettingsDefinition holds a title and an
 * ordered list of sections. WidgetSettingsPanel.SetDefinition clears the panel and asks each
 * section for its element, and it remembers a ColumnSettingsSection so column highlighting can be
 * forwarded. The header and source sections write user edits straight into settings objects that
 * callers share, while the title section keeps its own copy and reports values through typed
 * callbacks. Several handlers return early when the value has not changed, which keeps change
 * callbacks to real edits. Deleting needs two steps, a delete click and then a confirm click,
 * before DeleteConfirmed is raised.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Input for WidgetSettingsPanel.SetDefinition: Title goes into the panel header, and Sections are
/// rendered in list order.
/// </summary>
public class WidgetSettingsDefinition
{
    public List<WidgetSettingsSection> Sections { get; set; } = new List<WidgetSettingsSection>();

    public string Title { get; set; } = "";
}

/// <summary>
/// Base for one panel section. The subclasses shown here build a new element tree on each
/// CreateElement call, and SetDefinition calls it once per section.
/// </summary>
public abstract class WidgetSettingsSection
{
    protected WidgetSettingsSection()
    {

    }

    public abstract string Title { get; }

    public abstract VisualElement CreateElement();
}

/// <summary>
/// Edits a WidgetHeaderSettings instance in place, so any holder of the same object sees the
/// change; onChanged is the only notice that a write happened.
/// </summary>
public class WidgetHeaderSettingsSection : WidgetSettingsSection
{
    private readonly System.Action onChanged;
    private readonly string automaticTitle;
    private readonly WidgetHeaderSettings settings;

    public WidgetHeaderSettingsSection(
        WidgetHeaderSettings settings,
        string automaticTitle,
        System.Action onChanged)
    {
        // Settings are required because every handler writes into them. A null automaticTitle
        // becomes "", and onChanged may be null.
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.automaticTitle = automaticTitle ?? "";
        this.onChanged = onChanged;
    }

    public override string Title => "Header";

    public override VisualElement CreateElement()
    {
        VisualElement root = new VisualElement();
        root.AddToClassList("widget-settings-section");
        root.AddToClassList("widget-title-settings-section");

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        content.AddToClassList("widget-title-settings-content");
        root.Add(content);

        Label titleLabel = new Label("Widget Title");
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.AddToClassList("widget-title-settings-label");

        TextField titleField = new TextField();
        // A delayed field raises its change event when editing ends, not on each keystroke, so
        // each handler run sees a whole title.
        titleField.isDelayed = true;
        // The field shows the override when one is set, otherwise the automatic title.
        string currentTitle = string.IsNullOrWhiteSpace(settings.TitleOverride)
            ? automaticTitle
            : settings.TitleOverride;
        titleField.SetValueWithoutNotify(currentTitle);
        titleField.AddToClassList("widget-title-settings-field");
        titleField.RegisterValueChangedCallback(evt =>
        {
            // The null guard turns a null value into "", which then takes the clearing branch
            // below.
            string trimmedTitle = evt.newValue?.Trim() ?? "";

            // Empty values clear the override and fall back to the automatic title.
            if (string.IsNullOrWhiteSpace(trimmedTitle))
            {
                settings.TitleOverride = "";
                titleField.SetValueWithoutNotify(automaticTitle);
                onChanged?.Invoke();
                return;
            }

            // Only store a manual title when it differs from the automatic title; otherwise keep future
            // automatic title updates active by clearing the override.
            settings.TitleOverride = string.Equals(
                trimmedTitle,
                automaticTitle,
                StringComparison.Ordinal)
                ? ""
                : trimmedTitle;
            // Example: with automatic title "Match History", typing " Match History " trims to a
            // match, so the override is stored as "" and the field shows "Match History".
            titleField.SetValueWithoutNotify(trimmedTitle);
            onChanged?.Invoke();
        });

        // Index 0 is L (Left) and index 1 is C (Center). The handler ignores any value outside
        // 0..1.
        RadioButtonGroup alignmentButtons = new RadioButtonGroup(
            null,
            new List<string>
            {
                "L",
                "C"
            });
        alignmentButtons.AddToClassList("advanced-column-settings-alignment");
        alignmentButtons.AddToClassList("widget-title-settings-alignment");
        // Every alignment other than Left selects index 1, so the group shows C for it.
        alignmentButtons.SetValueWithoutNotify(
            settings.Alignment != WidgetHeaderAlignment.Left ? 1 : 0);
        alignmentButtons.RegisterValueChangedCallback(evt =>
        {
            if (evt.newValue < 0 || evt.newValue > 1)
            {
                return;
            }

            WidgetHeaderAlignment newAlignment = evt.newValue == 0
                ? WidgetHeaderAlignment.Left
                : WidgetHeaderAlignment.Center;
            // Avoid unnecessary UI rebuilds.
            if (settings.Alignment == newAlignment)
            {
                return;
            }

            settings.Alignment = newAlignment;
            onChanged?.Invoke();
        });

        content.Add(titleLabel);
        content.Add(titleField);
        content.Add(alignmentButtons);

        VisualElement appearanceContent = new VisualElement();
        appearanceContent.AddToClassList("widget-settings-section-content");
        root.Add(appearanceContent);

        // The slider runs from 0 to 1 with a numeric input box, and starts at the stored opacity
        // after clamping and rounding.
        Slider opacitySlider = new Slider("Opacity", 0f, 1f);
        opacitySlider.showInputField = true;
        opacitySlider.SetValueWithoutNotify(ResolveOpacity());
        opacitySlider.AddToClassList("widget-settings-record-limit");
        opacitySlider.AddToClassList("widget-header-opacity-slider");
        opacitySlider.labelElement.style.color = Color.white;

        // The dragger parts are found by Unity's built-in slider class names and recoloured white
        // inline; the null checks skip styling for any part not found.
        VisualElement dragger = opacitySlider.Q<VisualElement>(
            className: "unity-base-slider__dragger");
        VisualElement draggerBorder = opacitySlider.Q<VisualElement>(
            className: "unity-base-slider__dragger-border");
        if (dragger != null)
        {
            dragger.style.borderLeftColor = Color.white;
            dragger.style.borderRightColor = Color.white;
            dragger.style.borderTopColor = Color.white;
            dragger.style.borderBottomColor = Color.white;
            dragger.style.unityBackgroundImageTintColor = Color.white;
        }

        if (draggerBorder != null)
        {
            draggerBorder.style.backgroundColor = Color.white;
            draggerBorder.style.borderLeftColor = Color.white;
            draggerBorder.style.borderRightColor = Color.white;
            draggerBorder.style.borderTopColor = Color.white;
            draggerBorder.style.borderBottomColor = Color.white;
            draggerBorder.style.unityBackgroundImageTintColor = Color.white;
        }

        opacitySlider.RegisterValueChangedCallback(evt =>
        {
            float newOpacity = Mathf.Clamp01(evt.newValue);
            // Example: 0.456 gives 45.6, which rounds to 46 and becomes 0.46, while a typed 1.7 is
            // first clamped to 1. The rounded value is written back without raising another event.
            newOpacity = Mathf.Round(newOpacity * 100f) / 100f;
            opacitySlider.SetValueWithoutNotify(newOpacity);
            // Avoid unnecessary style updates for identical values after rounding.
            if (Mathf.Approximately(settings.Opacity, newOpacity))
            {
                return;
            }

            settings.Opacity = newOpacity;
            onChanged?.Invoke();
        });
        appearanceContent.Add(opacitySlider);

        return root;
    }

    /// <summary>
    /// Uses the same clamp and two-decimal rounding as the slider handler, so the first position
    /// matches what an edit would store.
    /// </summary>
    private float ResolveOpacity()
    {
        return Mathf.Round(Mathf.Clamp01(settings.Opacity) * 100f) / 100f;
    }
}

/// <summary>
/// Only exceptions are stored: any ID not in DisabledSourceIds counts as enabled, so sources not
/// yet seen start enabled.
/// </summary>
public sealed class WorkspaceSourceSettings
{
    public List<string> DisabledSourceIds { get; set; } = new List<string>();

    // Sources default enabled. Only sources with a matching disabled ID are excluded.
    public bool IsEnabled(string sourceId)
    {
        // Blank IDs count as disabled, where SetEnabled rejects them with an exception.
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            return false;
        }

        // A list set to null is replaced, so both methods work after DisabledSourceIds = null.
        DisabledSourceIds ??= new List<string>();
        foreach (string disabledSourceId in DisabledSourceIds)
        {
            if (string.Equals(disabledSourceId, sourceId, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns whether the list changed: true when an ID was added or removed, and false when the
    /// source was already in the requested state. Example: with ["a"], SetEnabled("a", true)
    /// removes it and returns true, and a second call returns false.
    /// </summary>
    public bool SetEnabled(string sourceId, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            throw new ArgumentException("A source ID is required.", nameof(sourceId));
        }

        DisabledSourceIds ??= new List<string>();
        int disabledIndex = DisabledSourceIds.FindIndex(disabledSourceId =>
            string.Equals(disabledSourceId, sourceId, StringComparison.Ordinal));
        if (enabled)
        {
            if (disabledIndex < 0)
            {
                return false;
            }

            DisabledSourceIds.RemoveAt(disabledIndex);
            return true;
        }

        if (disabledIndex >= 0)
        {
            return false;
        }

        DisabledSourceIds.Add(sourceId);
        return true;
    }
}

/// <summary>
/// Shows one toggle per source, reading and writing a shared WorkspaceSourceSettings.
/// onSourceChanged receives the source and its new state only when SetEnabled reports a change.
/// </summary>
public sealed class WorkspaceSourceSettingsSection : WidgetSettingsSection
{
    private readonly IReadOnlyList<IWorkspaceSource> sources;
    private readonly WorkspaceSourceSettings settings;
    private readonly Action<IWorkspaceSource, bool> onSourceChanged;

    public WorkspaceSourceSettingsSection(
        WorkspaceSourceSettings settings,
        IReadOnlyList<IWorkspaceSource> sources,
        Action<IWorkspaceSource, bool> onSourceChanged)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.sources = sources ?? throw new ArgumentNullException(nameof(sources));
        this.onSourceChanged = onSourceChanged;
    }
    public override string Title => "Workspace Sources";

    public override VisualElement CreateElement()
    {
        VisualElement root = new VisualElement();
        root.AddToClassList("widget-settings-section");

        Label titleLabel = new Label(Title);
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.AddToClassList("widget-settings-section-title");
        titleLabel.AddToClassList("workspace-source-settings-title");
        root.Add(titleLabel);

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        content.AddToClassList("workspace-source-settings-content");
        root.Add(content);

        // With no sources, a message replaces the rows.
        if (sources.Count == 0)
        {
            Label emptyLabel = new Label("No compatible workspace sources.");
            emptyLabel.AddToClassList("workspace-source-settings-empty");
            content.Add(emptyLabel);
            return root;
        }

        foreach (IWorkspaceSource source in sources)
        {
            content.Add(CreateSourceRow(source));
        }

        return root;
    }

    private VisualElement CreateSourceRow(IWorkspaceSource source)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("workspace-source-settings-row");

        Toggle enabledToggle = new Toggle(source.SourceName);
        // The initial checked state comes from the settings and is set without raising the
        // callback.
        enabledToggle.SetValueWithoutNotify(settings.IsEnabled(source.SourceId));
        enabledToggle.AddToClassList("widget-settings-toggle");
        enabledToggle.AddToClassList("workspace-source-settings-toggle");
        enabledToggle.AddToClassList("first-strike-checkbox");
        enabledToggle.RegisterValueChangedCallback(evt =>
        {
            // Avoid unnecessary UI rebuilds.
            if (!settings.SetEnabled(source.SourceId, evt.newValue))
            {
                return;
            }

            onSourceChanged?.Invoke(source, evt.newValue);
        });
        row.Add(enabledToggle);

        return row;
    }
}

/// <summary>
/// Wraps an existing visual tree whose elements are found by name. The constructor uses
/// settings-scroll and the three delete buttons at once, so root must contain them with these
/// types.
/// </summary>
public class WidgetSettingsPanel
{
    private readonly VisualElement root;
    private readonly Label title;
    private readonly ScrollView settingsScroll;
    private readonly VisualElement settingsContent;
    private readonly Button previewButton;
    private readonly Button doneButton;
    private readonly Button deleteButton;
    private readonly VisualElement deleteConfirmation;
    private readonly Button cancelDeleteButton;
    private readonly Button confirmDeleteButton;
    /// <summary>
    /// The last ColumnSettingsSection of the current definition, kept so SetHighlightedColumn can
    /// reach it. ClearSections resets it.
    /// </summary>
    private ColumnSettingsSection columnSettingsSection;
    public event Action DeleteConfirmed;
    public VisualElement Root => root;
    public VisualElement SettingsContent => settingsContent;
    public Button PreviewButton => previewButton;
    public Button DoneButton => doneButton;
    public WidgetSettingsPanel(VisualElement root)
    {
        this.root = root;
        title = root.Q<Label>("title");
        settingsScroll = root.Q<ScrollView>("settings-scroll");
        settingsScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        settingsContent = root.Q<VisualElement>("settings-content");
        previewButton = root.Q<Button>("preview-button");
        doneButton = root.Q<Button>("done-button");
        deleteButton = root.Q<Button>("delete-button");
        deleteConfirmation = root.Q<VisualElement>("delete-confirmation");
        cancelDeleteButton = root.Q<Button>("cancel-delete-button");
        confirmDeleteButton = root.Q<Button>("confirm-delete-button");
        deleteButton.clicked += ShowDeleteConfirmation;
        cancelDeleteButton.clicked += HideDeleteConfirmation;
        confirmDeleteButton.clicked += ConfirmDelete;
    }
    public void SetTitle(string text)
    {
        title.text = text;
    }
    public void ClearSections()
    {
        // The reference is cleared together with the content, so highlighting never reaches a
        // section from an earlier definition.
        columnSettingsSection = null;
        settingsContent.Clear();
    }
    public void AddSection(VisualElement section)
    {
        settingsContent.Add(section);
    }
    public void SetDefinition(WidgetSettingsDefinition definition)
    {
        // The confirmation is hidden and the old content cleared before new sections are built. If
        // a definition has several column sections, the last one is kept.
        HideDeleteConfirmation();
        SetTitle(definition.Title);
        ClearSections();
        foreach (WidgetSettingsSection section in definition.Sections)
        {
            if (section is ColumnSettingsSection columns)
            {
                columnSettingsSection = columns;
            }
            AddSection(section.CreateElement());
        }
    }
    /// <summary>
    /// Does nothing when the current definition has no column section.
    /// </summary>
    public void SetHighlightedColumn(string fieldId)
    {
        columnSettingsSection?.SetHighlightedColumn(fieldId);
    }
    public void ShowDeleteConfirmation()
    {
        deleteConfirmation.style.display = DisplayStyle.Flex;
    }
    public void HideDeleteConfirmation()
    {
        deleteConfirmation.style.display = DisplayStyle.None;
    }
    private void ConfirmDelete()
    {
        // The confirmation is hidden before the event is raised, so it is already closed when
        // DeleteConfirmed handlers run.
        HideDeleteConfirmation();
        DeleteConfirmed?.Invoke();
    }
}

/// <summary>
/// Unlike the header section, this one keeps its own title and alignment and reports them through
/// typed callbacks. Blank input reverts to the last accepted title instead of clearing it.
/// </summary>
public class WidgetTitleSettingsSection : WidgetSettingsSection
{
    private string currentTitle;
    private TableColumnAlignment currentAlignment;
    private readonly Action<string> onTitleChanged;
    private readonly Action<TableColumnAlignment> onAlignmentChanged;

    public WidgetTitleSettingsSection(
        string currentTitle,
        TableColumnAlignment currentAlignment,
        Action<string> onTitleChanged,
        Action<TableColumnAlignment> onAlignmentChanged)
    {
        this.currentTitle = currentTitle;
        this.currentAlignment = currentAlignment;
        this.onTitleChanged = onTitleChanged;
        this.onAlignmentChanged = onAlignmentChanged;
    }

    public override string Title => "Widget Title";

    public override VisualElement CreateElement()
    {
        VisualElement root = new VisualElement();
        root.AddToClassList("widget-settings-section");
        root.AddToClassList("widget-title-settings-section");

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        content.AddToClassList("widget-title-settings-content");
        root.Add(content);

        Label titleLabel = new Label(Title);
        titleLabel.pickingMode = PickingMode.Ignore;
        titleLabel.AddToClassList("widget-title-settings-label");

        TextField titleField = new TextField();
        titleField.isDelayed = true;
        titleField.SetValueWithoutNotify(currentTitle);
        titleField.AddToClassList("widget-title-settings-field");
        titleField.RegisterValueChangedCallback(evt =>
        {
            string trimmedTitle = evt.newValue.Trim();
            if (string.IsNullOrWhiteSpace(trimmedTitle))
            {
                // Blank input puts back the last accepted title and raises no callback.
                titleField.SetValueWithoutNotify(currentTitle);
                return;
            }
            // Avoid unnecessary UI rebuilds.
            if (currentTitle == trimmedTitle)
            {
                return;
            }

            // The field is updated here, so a later CreateElement call on the same instance starts
            // from the latest accepted title.
            currentTitle = trimmedTitle;
            titleField.SetValueWithoutNotify(currentTitle);
            onTitleChanged?.Invoke(currentTitle);
        });

        RadioButtonGroup alignmentButtons = new RadioButtonGroup(
            null,
            new List<string>
            {
                "L",
                "C"
            });
        alignmentButtons.AddToClassList("advanced-column-settings-alignment");
        alignmentButtons.AddToClassList("widget-title-settings-alignment");
        alignmentButtons.SetValueWithoutNotify(
            currentAlignment != TableColumnAlignment.Left ? 1 : 0);
        alignmentButtons.RegisterValueChangedCallback(evt =>
        {
            if (evt.newValue < 0 || evt.newValue > 1)
            {
                return;
            }

            // Index 0 maps to Left and 1 to Center. onAlignmentChanged runs for each valid
            // selection event with the stored value.
            currentAlignment = evt.newValue == 0
                ? TableColumnAlignment.Left
                : TableColumnAlignment.Center;
            onAlignmentChanged?.Invoke(currentAlignment);
        });

        content.Add(titleLabel);
        content.Add(titleField);
        content.Add(alignmentButtons);

        return root;
    }
}
