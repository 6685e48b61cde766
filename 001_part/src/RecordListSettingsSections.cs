/*
 * Builds sections of a widget settings panel: a card-width slider, a row-count slider paired with
 * a spacing field, and a sort field and direction picker. Each CreateElement builds a new element
 * tree, clamps user input to the section's bounds, writes the result into the settings or
 * definition object it was given, and calls the supplied change callback only when the stored
 * value actually changes. The exception is the spacing field, which reports on every commit.
 * RecordLimitSettingsSection binds the generic list section to a TableDefinition, and
 * SortSettingsSection can rebuild its dropdown choices after the field order changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class MultiCardItemSizeSettingsSection : WidgetSettingsSection
{
    public const float MinimumItemWidth = 48f;

    private readonly MultiCardViewerWorkspaceSettings settings;
    private readonly float maximumWidth;
    private readonly Action onSizeChanged;

    public override string Title => "Item Size";

    public MultiCardItemSizeSettingsSection(
        MultiCardViewerWorkspaceSettings settings,
        float maximumWidth,
        Action onSizeChanged)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        this.maximumWidth = maximumWidth;
        this.onSizeChanged = onSizeChanged;
    }

    public override VisualElement CreateElement()
    {
        VisualElement section = new VisualElement();
        section.AddToClassList("widget-settings-section");

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        section.Add(content);

        // Taking the largest of the three keeps the current width inside the slider's range and
        // guards a maximumWidth below the minimum. For example, 48, 300 and a stored 320 give a
        // bound of 320.
        float upperBound = Mathf.Max(MinimumItemWidth, maximumWidth, settings.ItemWidth);
        Slider slider = new Slider("Card Size", MinimumItemWidth, upperBound, SliderDirection.Horizontal, 0.0f);
        slider.showInputField = true;
        slider.SetValueWithoutNotify(Mathf.Clamp(Mathf.Round(settings.ItemWidth), MinimumItemWidth, upperBound));
        slider.AddToClassList("widget-settings-record-limit");
        slider.AddToClassList("widget-header-opacity-slider");
        slider.labelElement.style.color = Color.white;
        // These lookups use the slider's built-in class names and may find nothing, which is why
        // each is null-checked.
        VisualElement dragger = slider.Q<VisualElement>(className: "unity-base-slider__dragger");
        VisualElement draggerBorder = slider.Q<VisualElement>(className: "unity-base-slider__dragger-border");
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
        slider.RegisterValueChangedCallback(evt =>
        {
            // A typed 47.6 rounds to 48 and stays at 48, while 400 with a bound of 320 becomes
            // 320. The clamped value is written back without notify so the field shows it without
            // firing again.
            float clampedValue = Mathf.Clamp(Mathf.Round(evt.newValue), MinimumItemWidth, upperBound);
            slider.SetValueWithoutNotify(clampedValue);
            // Approximately avoids reporting a change when float noise is the only difference.
            if (Mathf.Approximately(settings.ItemWidth, clampedValue))
                return;

            settings.ItemWidth = clampedValue;
            onSizeChanged?.Invoke();
        });
        content.Add(slider);

        return section;
    }
}

/// <summary>
/// Generic list section with an integer item-limit slider and a spacing field. Spacing is stored as
/// a nullable override, where null means use defaultSpacing.
/// </summary>
public class ListDisplaySettingsSection : WidgetSettingsSection
{
    private readonly int defaultSpacing;
    private readonly int maximum;
    private readonly int maximumSpacing;
    private readonly int minimum;
    private readonly int minimumSpacing;
    private readonly Action onChanged;
    private readonly Action<int> setLimit;
    private readonly Action<int?> setSpacingOverride;
    private readonly string upgradeMessage;

    /// <summary>
    /// These mirror the stored values so the callbacks can detect real changes; they are not
    /// re-read from the source afterwards.
    /// </summary>
    private int currentLimit;
    private int? currentSpacingOverride;

    public override string Title { get; }

    public ListDisplaySettingsSection(
        string title,
        int limit,
        int minimum,
        int maximum,
        int? spacingOverride,
        int defaultSpacing,
        int minimumSpacing,
        int maximumSpacing,
        string upgradeMessage,
        Action<int> setLimit,
        Action<int?> setSpacingOverride,
        Action onChanged)
    {
        Title = title;
        // The clamped limit is not written back through setLimit until the user moves the slider.
        currentLimit = Mathf.Clamp(limit, minimum, maximum);
        currentSpacingOverride = spacingOverride;
        this.minimum = minimum;
        this.maximum = maximum;
        this.defaultSpacing = defaultSpacing;
        this.minimumSpacing = minimumSpacing;
        this.maximumSpacing = maximumSpacing;
        this.upgradeMessage = upgradeMessage;
        this.setLimit = setLimit;
        this.setSpacingOverride = setSpacingOverride;
        this.onChanged = onChanged;
    }

    public override VisualElement CreateElement()
    {
        VisualElement section = new VisualElement();
        section.AddToClassList("widget-settings-section");

        VisualElement header = new VisualElement();
        header.AddToClassList("record-limit-settings-header");
        section.Add(header);

        Label titleLabel = new Label(Title);
        titleLabel.AddToClassList("widget-settings-section-title");
        titleLabel.AddToClassList("record-limit-settings-title");
        header.Add(titleLabel);

        // isDelayed makes the value change fire only on Enter or focus loss, not on each
        // keystroke.
        TextField spacingField = new TextField("Spacing")
        {
            isDelayed = true,
            tooltip = "Vertical item spacing (px)"
        };
        spacingField.SetValueWithoutNotify(GetDisplayedSpacing().ToString());
        spacingField.AddToClassList("widget-spacing-settings-field");
        spacingField.AddToClassList("row-spacing-settings-field");
        spacingField.RegisterValueChangedCallback(evt =>
        {
            int displayedSpacing = ApplySpacing(evt.newValue);
            // The field always shows the effective spacing, so unparsable text is replaced by the
            // default.
            spacingField.SetValueWithoutNotify(displayedSpacing.ToString());
        });

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        content.AddToClassList("record-limit-settings-content");
        section.Add(content);

        SliderInt limitSlider = new SliderInt(minimum, maximum, SliderDirection.Horizontal, 0.0f);
        limitSlider.showInputField = true;
        limitSlider.SetValueWithoutNotify(currentLimit);
        limitSlider.AddToClassList("widget-settings-record-limit");
        limitSlider.RegisterValueChangedCallback(evt =>
        {
            int clampedValue = Mathf.Clamp(evt.newValue, minimum, maximum);
            limitSlider.SetValueWithoutNotify(clampedValue);
            if (currentLimit == clampedValue)
                return;

            currentLimit = clampedValue;
            setLimit?.Invoke(clampedValue);
            onChanged?.Invoke();
        });

        VisualElement limitControl = new VisualElement();
        limitControl.AddToClassList("record-limit-control");
        limitControl.Add(limitSlider);
        if (!string.IsNullOrWhiteSpace(upgradeMessage))
        {
            Label upgradeLabel = new Label(upgradeMessage);
            upgradeLabel.AddToClassList("record-limit-gold-access");
            limitControl.Add(upgradeLabel);
        }

        content.Add(limitControl);
        content.Add(spacingField);

        return section;
    }

    private int GetDisplayedSpacing()
    {
        return currentSpacingOverride ?? defaultSpacing;
    }

    /// <summary>
    /// Unparsable text clears the override, and a clamped value equal to the default is also stored
    /// as null. With default 8 and range 2–40, "50" stores 40, while "8" and "x" store null.
    /// setSpacingOverride and onChanged run on every commit, even when nothing changed.
    /// </summary>
    private int ApplySpacing(string value)
    {
        int? clampedOverride = null;
        if (int.TryParse(value, out int parsedSpacing))
        {
            int clampedSpacing = Mathf.Clamp(parsedSpacing, minimumSpacing, maximumSpacing);
            clampedOverride = clampedSpacing == defaultSpacing ? null : clampedSpacing;
        }

        currentSpacingOverride = clampedOverride;
        setSpacingOverride?.Invoke(clampedOverride);
        onChanged?.Invoke();
        return GetDisplayedSpacing();
    }
}

/// <summary>
/// Binds the list section to a TableDefinition. The float spacing constants become integers: the
/// default is rounded, the minimum is ceiled and the maximum is floored, so the integer range stays
/// inside the float range.
/// </summary>
public class RecordLimitSettingsSection : ListDisplaySettingsSection
{
    /// <summary>
    /// The upgrade note is passed only when maximum is below MembershipMGR.MaximumQueryResults;
    /// otherwise no label is shown.
    /// </summary>
    public RecordLimitSettingsSection(
        TableDefinition definition,
        int minimum,
        int maximum,
        Action onChanged)
        : base(
            "Number of Rows to Display",
            definition.RecordLimit,
            minimum,
            maximum,
            GetSpacingOverride(definition),
            Mathf.RoundToInt(DataTableDefinitionMGR.DefaultTableRowSpacing),
            Mathf.CeilToInt(DataTableDefinitionMGR.MinimumTableRowSpacing),
            Mathf.FloorToInt(DataTableDefinitionMGR.MaximumTableRowSpacing),
            maximum < MembershipMGR.MaximumQueryResults ? "Gold access allows up to 100 rows" : null,
            value => definition.RecordLimit = value,
            value =>
            {
                // Layout is created only when spacing is first written, so a definition without
                // one stays that way until spacing is edited.
                definition.Layout ??= new TableLayoutDefinition();
                definition.Layout.RowSpacingOverride = value;
            },
            onChanged)
    {
    }

    private static int? GetSpacingOverride(TableDefinition definition)
    {
        // Returns null when the definition, its Layout or the override is missing; otherwise the
        // float override is rounded, for example 7.6 to 8.
        return definition?.Layout?.RowSpacingOverride.HasValue == true
            ? Mathf.RoundToInt(definition.Layout.RowSpacingOverride.Value)
            : null;
    }
}

/// <summary>
/// Edits definition.Sort through a dropdown of sortable fields and a descending toggle.
/// </summary>
public class SortSettingsSection : WidgetSettingsSection
{
    private readonly TableDefinition definition;
    private IReadOnlyList<TableFieldDefinition> fields;
    private FirstStrikeDropdownField fieldDropdown;
    private readonly Action onChanged;
    /// <summary>
    /// Its order must match the dropdown's choices, because the change callback maps the dropdown
    /// index through this list.
    /// </summary>
    private List<TableFieldDefinition> sortableFields = new List<TableFieldDefinition>(); 

    public override string Title => "Sort Results By";

    /// <summary>
    /// Recomputes the sortable list, and touches the dropdown only after CreateElement has built it
    /// and while at least one sortable field remains.
    /// </summary>
    public void RefreshFieldOrder(IReadOnlyList<TableFieldDefinition> orderedFields)
    {
        fields = orderedFields;
        sortableFields = fields.Where(field => field.Sortable).ToList();
        if (fieldDropdown == null || sortableFields.Count == 0)
            return;

        List<string> labels = sortableFields
            .Select(field => ScriptMGR.Instance.dataTableDefinitionMGR.GetSortFieldLabel(definition.RowType, field.FieldId))
            .ToList();
        // A stored field that is no longer sortable falls back to the first entry for display
        // only; definition.Sort is not changed.
        int selectedIndex = sortableFields.FindIndex(field => field.FieldId == definition.Sort.FieldId);
        if (selectedIndex < 0)
            selectedIndex = 0;

        fieldDropdown.choices = labels;
        // Setting the value without notify keeps a reorder from firing the change callback and
        // onChanged.
        fieldDropdown.SetValueWithoutNotify(labels[selectedIndex]);
    }

    public SortSettingsSection(TableDefinition definition, IReadOnlyList<TableFieldDefinition> fields, Action onChanged)
    {
        this.definition = definition;
        this.fields = fields;
        this.onChanged = onChanged;
    }

    public override VisualElement CreateElement()
    {
        VisualElement section = new VisualElement();
        section.AddToClassList("widget-settings-section");

        Label titleLabel = new Label(Title);
        titleLabel.AddToClassList("widget-settings-section-title");
        titleLabel.AddToClassList("sort-settings-title");
        section.Add(titleLabel);

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        section.Add(content);

        // With no sortable fields only a message is shown, and fieldDropdown stays unset, so
        // RefreshFieldOrder will not touch it.
        sortableFields = fields.Where(field => field.Sortable).ToList();
        if (sortableFields.Count == 0)
        {
            content.Add(new Label("No sortable fields are available."));
            return section;
        }

        // The first build fills in an ascending sort on the first sortable field, changing the
        // definition without calling onChanged.
        if (definition.Sort == null)
        {
            definition.Sort = new TableSortDefinition
            {
                FieldId = sortableFields[0].FieldId,
                Descending = false
            };
        }

        int selectedIndex = sortableFields.FindIndex(field => field.FieldId == definition.Sort.FieldId);
        if (selectedIndex < 0)
            selectedIndex = 0;

        VisualElement row = new VisualElement();
        row.AddToClassList("sort-settings-row");

        VisualElement fieldCell = new VisualElement();
        fieldCell.AddToClassList("sort-settings-dropdown-cell");

        VisualElement directionCell = new VisualElement();
        directionCell.AddToClassList("sort-settings-direction-cell");

        List<string> labels = sortableFields
            .Select(field => ScriptMGR.Instance.dataTableDefinitionMGR.GetSortFieldLabel(definition.RowType, field.FieldId))
            .ToList();
        fieldDropdown = new FirstStrikeDropdownField(labels, selectedIndex);
        fieldDropdown.AddToClassList("widget-settings-sort-field");

        Label directionLabel = new Label("Descending");
        directionLabel.AddToClassList("sort-settings-direction-label");

        Toggle directionToggle = new Toggle();
        directionToggle.SetValueWithoutNotify(definition.Sort.Descending);
        directionToggle.AddToClassList("widget-settings-sort-direction");

        fieldDropdown.RegisterValueChangedCallback(_ =>
        {
            // The guard skips an index outside sortableFields, such as -1 when nothing is
            // selected.
            int selected = fieldDropdown.index;
            if (selected < 0 || selected >= sortableFields.Count)
                return;

            string newFieldId = sortableFields[selected].FieldId;
            // Reselecting the current field leaves the definition alone and does not call
            // onChanged.
            if (definition.Sort.FieldId == newFieldId)
                return;

            definition.Sort.FieldId = newFieldId;
            onChanged?.Invoke();
        });

        directionToggle.RegisterValueChangedCallback(evt =>
        {
            // Only an actual change of direction is stored and reported.
            if (definition.Sort.Descending == evt.newValue)
                return;

            definition.Sort.Descending = evt.newValue;
            onChanged?.Invoke();
        });

        fieldCell.Add(fieldDropdown);
        directionCell.Add(directionLabel);
        directionCell.Add(directionToggle);
        row.Add(fieldCell);
        row.Add(directionCell);
        content.Add(row);

        return section;
    }
}
