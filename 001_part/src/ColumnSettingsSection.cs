/*
 * Builds the column settings panel for one table widget. The panel has a header alignment choice,
 * a spacing field, a grid of visibility toggles, and a reorderable advanced list for width, lock,
 * alignment and percentage decimals. Every edit writes straight into the shared configs list or
 * into definition.Layout and then raises onChanged; drag reordering raises onOrderChanged with the
 * new field id order. Values equal to the inherited value are stored as null overrides, so only
 * real deviations persist. CreateElement must run before any setter, because the setters use
 * advancedListView and basicContent, which only CreateElement assigns.
 */
using System;
using System.Collections.Generic;
using FirstStrike.Shared;
using UnityEngine;
using UnityEngine.UIElements;

public class ColumnSettingsSection : WidgetSettingsSection {
	/// <summary>
	/// Used both as the ListView's fixed item height and to size the list once at creation: 10
	/// configs give a 320px tall list.
	/// </summary>
	private const float AdvancedRowHeight = 32f;

	public override string Title => "Columns";

	private readonly TableDefinition definition;
	private readonly float absoluteMinWidth;
	private readonly float absoluteMaxWidth;
	/// <summary>
	/// The same list is the ListView's itemsSource, so a drag reorder rearranges this list itself;
	/// the basic grid and SaveColumnOrder then read the new order from it.
	/// </summary>
	private readonly List<FieldDisplayConfig> configs;
	private readonly Action onChanged;
	private readonly Func<FieldDisplayConfig, string> labelResolver;
	private readonly Action<IReadOnlyList<string>> onOrderChanged;
	/// <summary>
	/// Holds every row makeItem has created. The ListView recycles rows by rebinding them, so this
	/// set lets highlighting reach each live row.
	/// </summary>
	private readonly HashSet<AdvancedColumnSettingsRow> advancedRows = new();
	/// <summary>
	/// Keyed by FieldId and rebuilt with the grid. It lets an advanced-row visibility change update
	/// the matching basic toggle.
	/// </summary>
	private readonly Dictionary<string, Toggle> basicToggles = new();
	private ListView advancedListView;
	private VisualElement basicContent;
	/// <summary>
	/// Remembered so that rows bound later, after scrolling or a refresh, pick up the highlight in
	/// bindItem.
	/// </summary>
	private string highlightedFieldId;

	public ColumnSettingsSection(
		TableDefinition definition,
		List<FieldDisplayConfig> configs,
		float absoluteMinWidth,
		float absoluteMaxWidth,
		Func<FieldDisplayConfig, string> labelResolver,
		Action<IReadOnlyList<string>> onOrderChanged,
		Action onChanged) {
		this.definition = definition;
		this.configs = configs;
		this.absoluteMinWidth = absoluteMinWidth;
		this.absoluteMaxWidth = absoluteMaxWidth;
		this.labelResolver = labelResolver;
		this.onOrderChanged = onOrderChanged;
		this.onChanged = onChanged;
	}

	/// <summary>
	/// Assigns basicContent and advancedListView as side effects. The advanced list starts hidden,
	/// and the mode button swaps which of the two views is shown.
	/// </summary>
	public override VisualElement CreateElement() {
		VisualElement section = new();
		section.AddToClassList("widget-settings-section");

		VisualElement header = new();
		header.AddToClassList("column-settings-header");
		var columnHeaderSettings = new VisualElement();
		columnHeaderSettings.AddToClassList("column-header-settings");

		var columnHeaderLabel = new Label("Headers");
		columnHeaderLabel.AddToClassList("column-header-settings-label");
		columnHeaderSettings.Add(columnHeaderLabel);

		// The selected index is cast directly to TableColumnAlignment, so the choice order must
		// match the enum's numeric order. Headers offer only the first two values.
		var columnHeaderAlignment = new RadioButtonGroup(null, new List<string> { "L", "C" });
		columnHeaderAlignment.SetValueWithoutNotify((int)GetDisplayedHeaderAlignment());
		columnHeaderAlignment.AddToClassList("advanced-column-settings-alignment");
		columnHeaderAlignment.AddToClassList("column-header-settings-alignment");
		columnHeaderAlignment.RegisterValueChangedCallback(evt => {
			// Ignores -1 (nothing selected) and any index past the two offered choices.
			if (evt.newValue >= 0 && evt.newValue <= 1) {
				SetHeaderAlignment((TableColumnAlignment)evt.newValue);
			}
		});
		columnHeaderSettings.Add(columnHeaderAlignment);

		var titleLabel = new Label(Title);
		titleLabel.pickingMode = PickingMode.Ignore;
		titleLabel.AddToClassList("widget-settings-section-title");
		titleLabel.AddToClassList("column-settings-title");
		header.Add(titleLabel);

		section.Add(header);

		// With isDelayed set, the change callback fires on commit rather than on every keystroke.
		var spacingField = new TextField("Column Spacing") {
			isDelayed = true,
			tooltip = "Table spacing (px)",
		};
		spacingField.SetValueWithoutNotify(GetDisplayedSpacing().ToString());
		spacingField.AddToClassList("widget-spacing-settings-field");
		spacingField.AddToClassList("column-spacing-settings-field");
		spacingField.RegisterValueChangedCallback(evt => {
			// SetSpacing returns the resolved spacing, which is written back into the field.
			// Clamped or unparseable text like "abc" is therefore replaced by the value actually
			// in effect.
			int displayedSpacing = SetSpacing(evt.newValue);
			spacingField.SetValueWithoutNotify(displayedSpacing.ToString());
		});
		VisualElement universalControls = new VisualElement();
		universalControls.AddToClassList("column-settings-universal-controls");
		universalControls.Add(columnHeaderSettings);
		universalControls.Add(spacingField);
		section.Add(universalControls);

		VisualElement content = new();
		content.AddToClassList("widget-settings-section-content");
		content.AddToClassList("column-settings-section-content");
		section.Add(content);

		basicContent = new VisualElement();
		basicContent.AddToClassList("column-settings-content");
		content.Add(basicContent);
		// Must follow the basicContent assignment, because BuildBasicContent clears and fills that
		// element.
		BuildBasicContent();

		advancedListView = CreateAdvancedListView();
		advancedListView.style.display = DisplayStyle.None;
		content.Add(advancedListView);

		// The mode flag lives in this closure. modeButton is declared before construction so the
		// click lambda can rename the button it belongs to.
		bool showingAdvancedSettings = false;
		Button modeButton = null;
		modeButton = new Button(() => {
			showingAdvancedSettings = !showingAdvancedSettings;
			basicContent.style.display = showingAdvancedSettings ? DisplayStyle.None : DisplayStyle.Flex;
			advancedListView.style.display = showingAdvancedSettings ? DisplayStyle.Flex : DisplayStyle.None;
			modeButton.text = showingAdvancedSettings ? "Hide Advanced Column Settings" : "Show Advanced Column Settings";
		}) {
			text = "Show Advanced Column Settings",
		};
		modeButton.AddToClassList("widget-settings-add-filter");
		modeButton.AddToClassList("column-settings-mode-button");
		content.Add(modeButton);

		return section;
	}

	/// <summary>
	/// Safe to call before CreateElement: the set is then empty, and the stored id is applied when
	/// rows are bound.
	/// </summary>
	public void SetHighlightedColumn(string fieldId) {
		highlightedFieldId = fieldId;
		foreach (AdvancedColumnSettingsRow row in advancedRows) {
			row.SetHighlighted(row.FieldId == highlightedFieldId);
		}
	}

	private ListView CreateAdvancedListView() {
		var listView = new ListView();
		listView.itemsSource = configs;
		listView.fixedItemHeight = AdvancedRowHeight;
		listView.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
		listView.reorderable = true;
		listView.reorderMode = ListViewReorderMode.Animated;
		listView.selectionType = SelectionType.None;
		listView.showBorder = false;
		listView.showAlternatingRowBackgrounds = AlternatingRowBackground.None;
		listView.horizontalScrollingEnabled = false;
		// Rows are added here and never removed, so advancedRows grows with every row the ListView
		// creates.
		listView.makeItem = () => {
			var row = new AdvancedColumnSettingsRow();
			advancedRows.Add(row);
			return row;
		};
		// The label falls back to FieldId when there is no resolver or it returns null. Width
		// editing is disabled when the inherited width is fixed, meaning min, preferred and max
		// are equal.
		listView.bindItem = (element, index) => {
			var row = (AdvancedColumnSettingsRow)element;
			var config = configs[index];
			row.Bind(
				config,
				labelResolver?.Invoke(config) ?? config.FieldId,
				GetDisplayedPreferredWidth(config),
				IsWidthLocked(config),
				!IsDefaultWidthFixed(config),
				GetDisplayedAlignment(config),
				config.PercentageDecimalPlaces,
				SetVisibility,
				SetPreferredWidth,
				SetWidthLock,
				SetAlignment,
				SetPercentageDecimalPlaces
			);
			row.SetHighlighted(config.FieldId == highlightedFieldId);
		};
		listView.style.height = configs.Count * AdvancedRowHeight;
		listView.AddToClassList("advanced-column-settings-content");
		// By the time this fires, configs is already reordered. The grid is rebuilt to match, and
		// the new order is reported.
		listView.itemIndexChanged += (dragIndex, dropIndex) => {
			BuildBasicContent();
			SaveColumnOrder();
		};

		return listView;
	}

	/// <summary>
	/// Recreates every toggle from configs in their current order. The ?. on advancedListView
	/// covers toggle changes made before the list exists.
	/// </summary>
	private void BuildBasicContent() {
		basicContent.Clear();
		basicToggles.Clear();

		foreach (FieldDisplayConfig config in configs) {
			Toggle toggle = new(labelResolver?.Invoke(config) ?? config.FieldId);
			toggle.SetValueWithoutNotify(config.Visible);
			toggle.AddToClassList("widget-settings-toggle");
			toggle.AddToClassList("column-settings-toggle");
			toggle.RegisterValueChangedCallback(evt => {
				SetVisibility(config, evt.newValue);
				advancedListView?.RefreshItems();
			});

			VisualElement cell = new();
			cell.AddToClassList("column-settings-cell");
			cell.Add(toggle);
			basicContent.Add(cell);
			basicToggles[config.FieldId] = toggle;
		}
	}

	/// <summary>
	/// Shared by the basic toggles and the advanced rows. It syncs the basic toggle even when
	/// nothing changes, then returns early so onChanged fires only on a real change.
	/// </summary>
	private void SetVisibility(FieldDisplayConfig config, bool visible) {
		if (basicToggles.TryGetValue(config.FieldId, out Toggle toggle)) {
			toggle.SetValueWithoutNotify(visible);
		}

		if (config.Visible == visible) {
			return;
		}

		config.Visible = visible;
		onChanged?.Invoke();
	}

	private void SaveColumnOrder() {
		List<string> order = new();
		foreach (FieldDisplayConfig config in configs) {
			order.Add(config.FieldId);
		}

		onOrderChanged?.Invoke(order);
	}

	/// <summary>
	/// An explicit preferred override wins; otherwise the inherited width is used. Both are
	/// rounded, so an inherited 120.4 shows as 120.
	/// </summary>
	private int GetDisplayedPreferredWidth(FieldDisplayConfig config) {
		if (config.WidthOverride?.PreferredWidth.HasValue == true) {
			return Mathf.RoundToInt(config.WidthOverride.PreferredWidth.Value);
		}

		return Mathf.RoundToInt(GetInheritedPreferredWidth(config));
	}

	/// <summary>
	/// Passes the field definition's width override but null for the config override. The result is
	/// what the column would get without this widget's settings, bounded by the absolute min and
	/// max.
	/// </summary>
	private ResolvedFieldWidth GetInheritedResolvedWidth(FieldDisplayConfig config) {
		var field = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(definition.RowType, config.FieldId);
		return ScriptMGR.Instance.infoDisplayDefinitions.Resolve(config.DisplayType, field?.WidthOverride, null, absoluteMinWidth, absoluteMaxWidth);
	}

	private float GetInheritedPreferredWidth(FieldDisplayConfig config) {
		return GetInheritedResolvedWidth(config).PreferredWidth;
	}

	private bool IsDefaultWidthFixed(FieldDisplayConfig config) {
		ResolvedFieldWidth width = GetInheritedResolvedWidth(config);
		return Mathf.Approximately(width.MinWidth, width.PreferredWidth) && Mathf.Approximately(width.PreferredWidth, width.MaxWidth);
	}

	/// <summary>
	/// Counts as locked only when the config override sets all three widths and they are
	/// approximately equal.
	/// </summary>
	private bool IsWidthLocked(FieldDisplayConfig config) {
		FieldWidthOverride width = config.WidthOverride;
		return width?.MinWidth.HasValue == true
			&& width.PreferredWidth.HasValue
			&& width.MaxWidth.HasValue
			&& Mathf.Approximately(width.MinWidth.Value, width.PreferredWidth.Value)
			&& Mathf.Approximately(width.PreferredWidth.Value, width.MaxWidth.Value);
	}

	private TableColumnAlignment GetInheritedAlignment(FieldDisplayConfig config) {
		var field = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(definition.RowType, config.FieldId);
		return ScriptMGR.Instance.infoDisplayDefinitions.ResolveAlignment(config.DisplayType, field?.AlignmentOverride, null);
	}

	/// <summary>
	/// Differs from GetInheritedAlignment only by also passing the config's own override, so this
	/// is the alignment actually shown.
	/// </summary>
	private TableColumnAlignment GetDisplayedAlignment(FieldDisplayConfig config) {
		var field = ScriptMGR.Instance.dataTableDefinitionMGR.GetField(definition.RowType, config.FieldId);
		return ScriptMGR.Instance.infoDisplayDefinitions.ResolveAlignment(config.DisplayType, field?.AlignmentOverride, config.AlignmentOverride);
	}

	private void SetAlignment(FieldDisplayConfig config, TableColumnAlignment alignment) {
		TableColumnAlignment inherited = GetInheritedAlignment(config);
		// Picking the inherited alignment clears the override instead of storing a duplicate
		// value.
		config.AlignmentOverride = alignment == inherited ? null : alignment;
		onChanged?.Invoke();
		advancedListView.RefreshItems();
	}

	/// <summary>
	/// The new value is assigned first and compared after; an unchanged value returns without
	/// notifying or refreshing.
	/// </summary>
	private void SetPercentageDecimalPlaces(FieldDisplayConfig config, int decimalPlaces) {
		int previous = config.PercentageDecimalPlaces;
		config.PercentageDecimalPlaces = decimalPlaces;
		if (config.PercentageDecimalPlaces == previous) {
			return;
		}

		onChanged?.Invoke();
		advancedListView.RefreshItems();
	}

	/// <summary>
	/// Unparseable text, including an empty field, clears all width overrides. Otherwise the entry
	/// is clamped to the inherited bounds, rounded inward. With bounds 40.2–39.9, min becomes 41
	/// and max is raised to 41, so any entry becomes 41. With bounds 40–200, entering 500 gives
	/// 200. Returns the width to show in the text field.
	/// </summary>
	private int SetPreferredWidth(FieldDisplayConfig config, string value, bool locked) {
		if (!int.TryParse(value, out int enteredWidth)) {
			ResetWidthOverride(config);
			return GetDisplayedPreferredWidth(config);
		}

		ResolvedFieldWidth widthBounds = GetInheritedResolvedWidth(config);
		int minimumWidth = Mathf.CeilToInt(widthBounds.MinWidth);
		int maximumWidth = Mathf.Max(minimumWidth, Mathf.FloorToInt(widthBounds.MaxWidth));
		enteredWidth = Mathf.Clamp(enteredWidth, minimumWidth, maximumWidth);
		// Creates an override if missing; RemoveEmptyWidthOverride drops it again if nothing ends
		// up set.
		FieldWidthOverride widthOverride = config.WidthOverride ?? (config.WidthOverride = new FieldWidthOverride());
		if (locked) {
			widthOverride.MinWidth = enteredWidth;
			widthOverride.PreferredWidth = enteredWidth;
			widthOverride.MaxWidth = enteredWidth;
		}
		else {
			widthOverride.MinWidth = null;
			// When unlocked, the min and max overrides are cleared, and a preferred width equal to
			// the inherited one is stored as null.
			widthOverride.PreferredWidth = Mathf.Approximately(enteredWidth, GetInheritedPreferredWidth(config)) ? null : enteredWidth;
			widthOverride.MaxWidth = null;
		}

		RemoveEmptyWidthOverride(config);
		onChanged?.Invoke();
		advancedListView.RefreshItems();
		return GetDisplayedPreferredWidth(config);
	}

	/// <summary>
	/// Locking freezes all three widths at the currently displayed rounded width, which may be the
	/// inherited one. Unlocking clears min and max and drops a preferred width that matches the
	/// inherited value.
	/// </summary>
	private void SetWidthLock(FieldDisplayConfig config, bool locked) {
		FieldWidthOverride widthOverride = config.WidthOverride ?? (config.WidthOverride = new FieldWidthOverride());
		if (locked) {
			float preferredWidth = GetDisplayedPreferredWidth(config);
			widthOverride.MinWidth = preferredWidth;
			widthOverride.PreferredWidth = preferredWidth;
			widthOverride.MaxWidth = preferredWidth;
		}
		else {
			widthOverride.MinWidth = null;
			widthOverride.MaxWidth = null;
			if (widthOverride.PreferredWidth.HasValue && Mathf.Approximately(widthOverride.PreferredWidth.Value, GetInheritedPreferredWidth(config))) {
				widthOverride.PreferredWidth = null;
			}
		}

		RemoveEmptyWidthOverride(config);
		onChanged?.Invoke();
		advancedListView.RefreshItems();
	}

	/// <summary>
	/// Clears only the three width values. Behavior is kept, so the override object survives if
	/// Behavior is set.
	/// </summary>
	private void ResetWidthOverride(FieldDisplayConfig config) {
		if (config.WidthOverride != null) {
			config.WidthOverride.MinWidth = null;
			config.WidthOverride.PreferredWidth = null;
			config.WidthOverride.MaxWidth = null;
		}

		RemoveEmptyWidthOverride(config);
		onChanged?.Invoke();
		advancedListView.RefreshItems();
	}

	/// <summary>
	/// Drops the override object only when all four values are unset, including Behavior, which
	/// this class never writes.
	/// </summary>
	private void RemoveEmptyWidthOverride(FieldDisplayConfig config) {
		FieldWidthOverride widthOverride = config.WidthOverride;
		if (widthOverride is not null
			&& !widthOverride.MinWidth.HasValue
			&& !widthOverride.PreferredWidth.HasValue
			&& !widthOverride.MaxWidth.HasValue
			&& !widthOverride.Behavior.HasValue) {
			config.WidthOverride = null;
		}
	}

	private int GetDisplayedSpacing() {
		return Mathf.RoundToInt(ScriptMGR.Instance.dataTableDefinitionMGR.ResolveTableSpacing(definition.Layout));
	}

	private TableColumnAlignment GetDisplayedHeaderAlignment() {
		return ScriptMGR.Instance.dataTableDefinitionMGR.ResolveTableColumnHeaderAlignment(definition.Layout);
	}

	/// <summary>
	/// Layout is created on demand. Choosing Center clears the override; Left is stored explicitly.
	/// </summary>
	private void SetHeaderAlignment(TableColumnAlignment alignment) {
		definition.Layout ??= new TableLayoutDefinition();
		definition.Layout.ColumnHeaderAlignmentOverride = alignment == TableColumnAlignment.Center ? null : alignment;
		onChanged?.Invoke();
	}

	/// <summary>
	/// Unparseable input clears the spacing override. Otherwise the value is clamped to the
	/// manager's minimum and maximum, rounded inward, and a value equal to the rounded default is
	/// stored as null. Layout is created even when the input is rejected.
	/// </summary>
	private int SetSpacing(string value) {
		definition.Layout ??= new TableLayoutDefinition();
		if (!int.TryParse(value, out int enteredSpacing)) {
			definition.Layout.SpacingOverride = null;
			onChanged?.Invoke();
			return GetDisplayedSpacing();
		}

		int minimumSpacing = Mathf.CeilToInt(DataTableDefinitionMGR.MinimumTableSpacing);
		int maximumSpacing = Mathf.FloorToInt(DataTableDefinitionMGR.MaximumTableSpacing);
		int inheritedSpacing = Mathf.RoundToInt(DataTableDefinitionMGR.DefaultTableSpacing);
		enteredSpacing = Mathf.Clamp(enteredSpacing, minimumSpacing, maximumSpacing);
		definition.Layout.SpacingOverride = enteredSpacing == inheritedSpacing ? null : enteredSpacing;
		onChanged?.Invoke();
		return GetDisplayedSpacing();
	}

	/// <summary>
	/// Produces one string per value from the minimum to the maximum, inclusive; the dropdown
	/// parses the chosen string back to an int.
	/// </summary>
	private static List<string> CreatePercentageDecimalPlaceChoices() {
		var choices = new List<string>();
		for (int decimalPlaces = FieldDisplayConfig.MinimumPercentageDecimalPlaces; decimalPlaces <= FieldDisplayConfig.MaximumPercentageDecimalPlaces; decimalPlaces++) {
			choices.Add(decimalPlaces.ToString());
		}
		return choices;
	}

	/// <summary>
	/// A recycled row. Handlers are registered once in the constructor and read the config and
	/// callbacks fields, which each Bind replaces. The null checks cover events raised before the
	/// first Bind.
	/// </summary>
	private sealed class AdvancedColumnSettingsRow : VisualElement {
		private readonly RadioButtonGroup alignmentGroup;
		private readonly VisualElement decimalPlacesControl;
		private readonly DropdownField decimalPlacesField;
		private readonly Toggle visibilityToggle;
		private readonly TextField widthField;
		private readonly Toggle lockToggle;
		private Action<FieldDisplayConfig, TableColumnAlignment> alignmentChanged;
		private Action<FieldDisplayConfig, int> decimalPlacesChanged;
		private Action<FieldDisplayConfig, bool> visibilityChanged;
		private Func<FieldDisplayConfig, string, bool, int> preferredWidthChanged;
		private Action<FieldDisplayConfig, bool> widthLockChanged;
		private FieldDisplayConfig config;

		/// <summary>
		/// Null until the row has been bound.
		/// </summary>
		public string FieldId => config?.FieldId;

		public AdvancedColumnSettingsRow() {
			AddToClassList("advanced-column-settings-row");

			visibilityToggle = new Toggle();
			visibilityToggle.AddToClassList("widget-settings-toggle");
			visibilityToggle.AddToClassList("column-settings-toggle");
			visibilityToggle.AddToClassList("advanced-column-settings-toggle");
			visibilityToggle.RegisterValueChangedCallback(evt => {
				if (config != null) {
					visibilityChanged?.Invoke(config, evt.newValue);
				}
			});
			widthField = new TextField() {
				isDelayed = true,
				tooltip = "Preferred Width (px)",
			};
			widthField.AddToClassList("advanced-column-settings-width");
			widthField.RegisterValueChangedCallback(evt => {
				if (config == null || preferredWidthChanged == null) {
					return;
				}

				// Passes the current lock state so that editing a locked width keeps it locked.
				// The clamped result replaces the typed text.
				int displayedWidth = preferredWidthChanged(config, evt.newValue, lockToggle.value);
				widthField.SetValueWithoutNotify(displayedWidth.ToString());
			});
			lockToggle = new Toggle("Lock");
			lockToggle.AddToClassList("widget-settings-toggle");
			lockToggle.AddToClassList("column-settings-toggle");
			lockToggle.AddToClassList("advanced-column-settings-lock");
			lockToggle.RegisterValueChangedCallback(evt => {
				if (config != null) {
					widthLockChanged?.Invoke(config, evt.newValue);
				}
			});

			alignmentGroup = new RadioButtonGroup(null, new List<string> { "L", "C", "R" });
			alignmentGroup.AddToClassList("advanced-column-settings-alignment");
			alignmentGroup.RegisterValueChangedCallback(evt => {
				// Accepts only the three offered indices, which are cast directly to the enum.
				if (config != null && evt.newValue >= 0 && evt.newValue <= 2) {
					alignmentChanged?.Invoke(config, (TableColumnAlignment)evt.newValue);
				}
			});
			decimalPlacesControl = new VisualElement { tooltip = "Percentage decimal places" };
			decimalPlacesControl.AddToClassList("advanced-column-settings-decimal-control");
			var decimalPlacesLabel = new Label("Decimals");
			decimalPlacesLabel.pickingMode = PickingMode.Ignore;
			decimalPlacesLabel.AddToClassList("advanced-column-settings-decimal-label");
			decimalPlacesField = new DropdownField(CreatePercentageDecimalPlaceChoices(), 0) {
				tooltip = "Percentage decimal places",
			};
			decimalPlacesField.AddToClassList("first-strike-dropdown");
			decimalPlacesField.AddToClassList("advanced-column-settings-decimals");
			decimalPlacesField.RegisterValueChangedCallback(evt => {
				if (config != null && int.TryParse(evt.newValue, out int decimalPlaces)) {
					decimalPlacesChanged?.Invoke(config, decimalPlaces);
				}
			});
			decimalPlacesControl.Add(decimalPlacesLabel);
			decimalPlacesControl.Add(decimalPlacesField);

			Add(visibilityToggle);
			Add(widthField);
			Add(lockToggle);
			Add(alignmentGroup);
			Add(decimalPlacesControl);
		}

		/// <summary>
		/// Uses SetValueWithoutNotify throughout, so rebinding a recycled row never fires change
		/// callbacks into the new config. Width and lock are disabled when widthEditable is false.
		/// The decimals control is hidden and ignores pointer input unless the column's display
		/// type is Percentage.
		/// </summary>
		public void Bind(FieldDisplayConfig newConfig, string label, int preferredWidth, bool locked, bool widthEditable, TableColumnAlignment alignment, int percentageDecimalPlaces, Action<FieldDisplayConfig, bool> onVisibilityChanged, Func<FieldDisplayConfig, string, bool, int> onPreferredWidthChanged, Action<FieldDisplayConfig, bool> onWidthLockChanged, Action<FieldDisplayConfig, TableColumnAlignment> onAlignmentChanged, Action<FieldDisplayConfig, int> onDecimalPlacesChanged) {
			alignmentChanged = onAlignmentChanged;
			config = newConfig;
			decimalPlacesChanged = onDecimalPlacesChanged;
			visibilityChanged = onVisibilityChanged;
			preferredWidthChanged = onPreferredWidthChanged;
			widthLockChanged = onWidthLockChanged;
			visibilityToggle.label = label;
			visibilityToggle.SetValueWithoutNotify(config.Visible);
			widthField.SetValueWithoutNotify(preferredWidth.ToString());
			lockToggle.SetValueWithoutNotify(locked);
			widthField.SetEnabled(widthEditable);
			lockToggle.SetEnabled(widthEditable);
			alignmentGroup.SetValueWithoutNotify((int)alignment);
			decimalPlacesField.SetValueWithoutNotify(percentageDecimalPlaces.ToString());
			bool percentageColumn = config.DisplayType == InfoDisplayType.Percentage;
			decimalPlacesField.SetEnabled(percentageColumn);
			decimalPlacesControl.pickingMode = percentageColumn ? PickingMode.Position : PickingMode.Ignore;
			decimalPlacesControl.style.display = percentageColumn ? DisplayStyle.Flex : DisplayStyle.None;
		}

		/// <summary>
		/// Toggles the hover-preview USS class that marks the row matching the highlighted field.
		/// </summary>
		public void SetHighlighted(bool highlighted) {
			EnableInClassList("advanced-column-settings-row--preview-hover", highlighted);
		}
	}
}
