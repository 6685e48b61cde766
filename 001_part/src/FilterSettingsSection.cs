/*
 * Builds the Filters settings section, with one row per entry in definition.Filters and an Add
 * Filter button. Each row has a remove button, a field dropdown, an operator dropdown and a value
 * control chosen by the field's input type and value source. Every control writes straight into
 * its shared TableFilterDefinition object and then raises onChanged. fieldDropdowns links each
 * filter to its field dropdown so that RefreshFieldOrder can relabel rows built earlier; it only
 * has bindings after CreateElement has built the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FirstStrike.Shared;
using UnityEngine;
using UnityEngine.UIElements;

public class FilterSettingsSection : WidgetSettingsSection
{
    /// <summary>
    /// Shared definition whose Filters list is changed in place by existing rows, the Add button
    /// and the remove buttons.
    /// </summary>
    private readonly TableDefinition definition;
    /// <summary>
    /// Raised after each edit to a filter; it may be null because every call uses ?.Invoke.
    /// </summary>
    private readonly Action onChanged;
    /// <summary>
    /// Supplies the options for DistinctValues fields; a null provider or a null result gives an
    /// empty list, so only All Values and any saved value are offered.
    /// </summary>
    private readonly Func<TableFieldDefinition, IReadOnlyList<TableFilterValueOption>> valueOptionsProvider;
    /// <summary>
    /// Not readonly because RefreshFieldOrder replaces it with a new ordering.
    /// </summary>
    private IReadOnlyList<TableFieldDefinition> fields;
    /// <summary>
    /// Entries are added in CreateFilterRow and removed by the row's remove button, so
    /// RefreshFieldOrder only reaches live rows.
    /// </summary>
    private readonly Dictionary<TableFilterDefinition, FirstStrikeDropdownField> fieldDropdowns = new Dictionary<TableFilterDefinition, FirstStrikeDropdownField>();
    /// <summary>
    /// Field dropdown indices map directly onto this list, so it must stay in the same order as the
    /// labels given to those dropdowns.
    /// </summary>
    private List<TableFieldDefinition> filterableFields = new List<TableFieldDefinition>();

    public override string Title => "Filters";

    public FilterSettingsSection(
        TableDefinition definition,
        IReadOnlyList<TableFieldDefinition> fields,
        Func<TableFieldDefinition, IReadOnlyList<TableFilterValueOption>> valueOptionsProvider,
        Action onChanged)
    {
        this.definition = definition;
        this.fields = fields;
        this.valueOptionsProvider = valueOptionsProvider;
        this.onChanged = onChanged;
    }

    public override VisualElement CreateElement()
    {
        VisualElement section = new VisualElement();
        section.AddToClassList("widget-settings-section");

        Label title = new Label(Title);
        title.AddToClassList("widget-settings-section-title");
        title.AddToClassList("filter-settings-title");
        section.Add(title);

        VisualElement content = new VisualElement();
        content.AddToClassList("widget-settings-section-content");
        section.Add(content);

        // Only fields with at least one operator can be chosen, because a row always needs an
        // operator from FilterOperators.
        filterableFields = fields.Where(field => field.FilterOperators.Count > 0).ToList();
        // Drops bindings from any earlier build, so RefreshFieldOrder never updates dropdowns that
        // are no longer shown.
        fieldDropdowns.Clear();

        // Returns before any row or the Add button is built, because both index
        // filterableFields[0] and would throw on an empty list.
        if( filterableFields.Count == 0 )
        {
            content.Add(new Label("No filterable fields are available."));
            return section;
        }

        VisualElement filterRows = new VisualElement();
        filterRows.AddToClassList("widget-settings-filter-rows");
        content.Add(filterRows);

        // Makes sure the list exists before the rows and the Add button add to it.
        definition.Filters ??= new List<TableFilterDefinition>();
        foreach( TableFilterDefinition filter in definition.Filters )
        {
            // CreateFilterRow may rewrite a saved filter's FieldId or Operator if they no longer
            // fit the current fields.
            filterRows.Add(CreateFilterRow(filter));
        }

        // A new filter starts on the first filterable field and its first operator, with an empty
        // value and Enabled false until a non-blank value is entered.
        Button addFilterButton = new Button(() =>
        {
            // filterableFields is read at click time, so after RefreshFieldOrder the first field
            // of the new order is used.
            TableFieldDefinition firstField = filterableFields[0];
            TableFilterDefinition filter = new TableFilterDefinition
            {
                FieldId = firstField.FieldId,
                Operator = firstField.FilterOperators[0],
                Value = "",
                Enabled = false
            };
            definition.Filters.Add(filter);
            filterRows.Add(CreateFilterRow(filter));
            onChanged?.Invoke();
        })
        {
            text = "Add Filter"
        };
        addFilterButton.AddToClassList("widget-settings-add-filter");
        content.Add(addFilterButton);

        return section;
    }

    /// <summary>
    /// Replaces the field order and updates every bound field dropdown in place so that each one
    /// keeps its filter's field selected. Operator and value controls are left untouched. If no
    /// field is filterable, it stores the new lists and returns without changing any dropdown.
    /// </summary>
    public void RefreshFieldOrder(IReadOnlyList<TableFieldDefinition> orderedFields)
    {
        fields = orderedFields;
        filterableFields = fields.Where(field => field.FilterOperators.Count > 0).ToList();

        if( filterableFields.Count == 0 )
        {
            return;
        }

        List<string> labels = filterableFields
            .Select(field => ScriptMGR.Instance.dataTableDefinitionMGR.GetFieldLabel(definition.RowType, field.FieldId))
            .ToList();

        foreach( KeyValuePair<TableFilterDefinition, FirstStrikeDropdownField> binding in fieldDropdowns )
        {
            // A filter whose field is no longer filterable keeps its old choices and selection.
            int filterableIndex = filterableFields.FindIndex(field => field.FieldId == binding.Key.FieldId);
            if( filterableIndex < 0 )
            {
                continue;
            }

            // Choices are replaced before the selection so the index found above lines up with the
            // new labels. Setting without notify avoids the field-change callback, which would
            // clear the filter's value.
            binding.Value.choices = labels;
            binding.Value.SetValueWithoutNotify(labels[filterableIndex]);
        }
    }

    /// <summary>
    /// Builds one row and wires its controls to the given filter. It first corrects the filter: an
    /// unknown FieldId falls back to the first filterable field, and an unsupported operator falls
    /// back to that field's first operator. It requires filterableFields to be non-empty.
    /// </summary>
    private VisualElement CreateFilterRow(TableFilterDefinition filter)
    {
        VisualElement row = new VisualElement();
        row.AddToClassList("widget-settings-filter-row");

        // For example, a saved filter on a field that has lost all its operators is moved to
        // filterableFields[0], and its Value is carried over to the value control.
        TableFieldDefinition selectedField = filterableFields.FirstOrDefault(field => field.FieldId == filter.FieldId);
        if( selectedField == null )
        {
            selectedField = filterableFields[0];
            filter.FieldId = selectedField.FieldId;
        }

        if( !selectedField.FilterOperators.Contains(filter.Operator) )
        {
            filter.Operator = selectedField.FilterOperators[0];
        }

        List<string> fieldLabels = filterableFields
            .Select(field => ScriptMGR.Instance.dataTableDefinitionMGR.GetFieldLabel(definition.RowType, field.FieldId))
            .ToList();
        // This is never negative, because selectedField was taken from filterableFields.
        int selectedIndex = filterableFields.IndexOf(selectedField);
        FirstStrikeDropdownField fieldDropdown = new FirstStrikeDropdownField(fieldLabels, selectedIndex);
        fieldDropdown.AddToClassList("widget-settings-filter-field");
        fieldDropdown.AddToClassList("widget-settings-filter-control");
        // Assigning through the indexer replaces any earlier binding for the same filter instead
        // of throwing.
        fieldDropdowns[filter] = fieldDropdown;

        List<string> operatorLabels = selectedField.FilterOperators
            .Select(filterOperator => ScriptMGR.Instance.dataTableDefinitionMGR.GetFilterOperatorLabel(filterOperator))
            .ToList();
        // The operator was corrected above, so this index is found in the field's operator list.
        FirstStrikeDropdownField operatorDropdown = new FirstStrikeDropdownField(
            operatorLabels,
            selectedField.FilterOperators.ToList().FindIndex(filterOperator => filterOperator == filter.Operator));
        operatorDropdown.AddToClassList("widget-settings-filter-operator");
        operatorDropdown.AddToClassList("widget-settings-filter-control");

        VisualElement valueCell = new VisualElement();
        valueCell.AddToClassList("widget-settings-filter-cell");
        valueCell.AddToClassList("widget-settings-filter-value-cell");
        RebuildFilterValueControl(valueCell, filter, selectedField);

        // Removes the filter from the definition, drops its dropdown binding so RefreshFieldOrder
        // stops touching it, and detaches the row.
        Button removeButton = new Button(() =>
        {
            definition.Filters.Remove(filter);
            fieldDropdowns.Remove(filter);
            row.RemoveFromHierarchy();
            onChanged?.Invoke();
        });
        removeButton.AddToClassList("widget-settings-remove-filter");

        // The index is resolved against filterableFields when the event fires, so it follows any
        // reordering. The operator is kept only if the new field supports it. The value is always
        // cleared and the filter disabled, because the value control is rebuilt for the new
        // field's input type.
        fieldDropdown.RegisterValueChangedCallback(_ =>
        {
            int index = fieldDropdown.index;
            // Guards against an unset index or one left over from a longer list.
            if( index < 0 || index >= filterableFields.Count )
            {
                return;
            }

            TableFieldDefinition newField = filterableFields[index];
            filter.FieldId = newField.FieldId;
            operatorDropdown.choices = newField.FilterOperators
                .Select(filterOperator => ScriptMGR.Instance.dataTableDefinitionMGR.GetFilterOperatorLabel(filterOperator))
                .ToList();

            if( !newField.FilterOperators.Contains(filter.Operator) )
            {
                filter.Operator = newField.FilterOperators[0];
            }

            filter.Value = "";
            filter.Enabled = false;
            RebuildFilterValueControl(valueCell, filter, newField);
            // The operator dropdown is set by label without notify, so its own callback does not
            // raise onChanged a second time.
            operatorDropdown.SetValueWithoutNotify(ScriptMGR.Instance.dataTableDefinitionMGR.GetFilterOperatorLabel(filter.Operator));
            onChanged?.Invoke();
        });

        operatorDropdown.RegisterValueChangedCallback(_ =>
        {
            // The field is looked up by the current FieldId instead of being captured, because the
            // field dropdown may have changed it since the row was built.
            TableFieldDefinition currentField = filterableFields.FirstOrDefault(field => field.FieldId == filter.FieldId);
            int index = operatorDropdown.index;
            if( currentField == null || index < 0 || index >= currentField.FilterOperators.Count )
            {
                return;
            }

            filter.Operator = currentField.FilterOperators[index];
            onChanged?.Invoke();
        });

        row.Add(removeButton);
        row.Add(CreateFilterControlCell(fieldDropdown, "widget-settings-filter-field-cell"));
        row.Add(CreateFilterControlCell(operatorDropdown, "widget-settings-filter-operator-cell"));
        row.Add(valueCell);
        return row;
    }

    /// <summary>
    /// Clears the cell and builds exactly one control, checked in this order: Time input, Date
    /// input, DefinedOptions list, DistinctValues list, otherwise free text. Each control writes
    /// filter.Value, enables the filter only when that value is non-blank, and then raises
    /// onChanged.
    /// </summary>
    private void RebuildFilterValueControl(VisualElement valueCell, TableFilterDefinition filter, TableFieldDefinition field)
    {
        valueCell.Clear();

        if( field.FilterInputType == TableFilterInputType.Time )
        {
            FirstStrikeTimeField timeField = new FirstStrikeTimeField();
            timeField.AddToClassList("widget-settings-filter-value");
            timeField.AddToClassList("widget-settings-filter-control");
            // Loads the saved value into the control without raising ValueChanged.
            timeField.SetValueWithoutNotify(filter.Value);

            timeField.ValueChanged += newValue =>
            {
                filter.Value = newValue;
                // A blank or whitespace value leaves the filter disabled, so clearing the field
                // turns the filter off.
                filter.Enabled = !string.IsNullOrWhiteSpace(filter.Value);
                onChanged?.Invoke();
            };

            valueCell.Add(timeField);
            return;
        }

        if( field.FilterInputType == TableFilterInputType.Date )
        {
            FirstStrikeDateField dateField = new FirstStrikeDateField();
            dateField.AddToClassList("widget-settings-filter-value");
            dateField.AddToClassList("widget-settings-filter-control");
            dateField.SetValueWithoutNotify(filter.Value);

            dateField.ValueChanged += newValue =>
            {
                filter.Value = newValue;
                filter.Enabled = !string.IsNullOrWhiteSpace(filter.Value);
                onChanged?.Invoke();
            };

            valueCell.Add(dateField);
            return;
        }

        if( field.FilterValueSource == TableFilterValueSource.DefinedOptions )
        {
            // An All Values entry with an empty value is put first, so dropdown index i maps to
            // options[i] and index 0 disables the filter.
            List<TableFilterValueOption> options = new List<TableFilterValueOption>
            {
                new TableFilterValueOption("", "All Values")
            };
            options.AddRange(field.FilterValueOptions);

            int selectedIndex = options.FindIndex(option => option.Value == filter.Value);
            // A saved value that is not among the defined options is dropped: the dropdown shows
            // All Values, and the filter is reset to empty and disabled without raising onChanged.
            if( selectedIndex < 0 )
            {
                selectedIndex = 0;
                filter.Value = "";
                filter.Enabled = false;
            }

            FirstStrikeDropdownField valueDropdown = new FirstStrikeDropdownField(
                options.Select(option => option.Label).ToList(),
                selectedIndex);
            valueDropdown.AddToClassList("widget-settings-filter-value");
            valueDropdown.AddToClassList("widget-settings-filter-value-dropdown");
            valueDropdown.AddToClassList("widget-settings-filter-control");

            valueDropdown.RegisterValueChangedCallback(_ =>
            {
                int index = valueDropdown.index;
                if( index < 0 || index >= options.Count )
                {
                    return;
                }

                filter.Value = options[index].Value;
                filter.Enabled = !string.IsNullOrWhiteSpace(filter.Value);
                onChanged?.Invoke();
            });

            valueCell.Add(valueDropdown);
            return;
        }

        if( field.FilterValueSource == TableFilterValueSource.DistinctValues )
        {
            IReadOnlyList<TableFilterValueOption> distinctOptions = valueOptionsProvider?.Invoke(field) ?? new List<TableFilterValueOption>();
            List<TableFilterValueOption> options = new List<TableFilterValueOption>
            {
                new TableFilterValueOption("", "All Values")
            };
            options.AddRange(distinctOptions);

            int selectedIndex = options.FindIndex(option => option.Value == filter.Value);
            // A saved value missing from the distinct list is kept and inserted right after All
            // Values, using its raw value as the label. For example, saved "X" with options [All
            // Values, A, B] gives [All Values, X, A, B] with index 1.
            if( !string.IsNullOrWhiteSpace(filter.Value) && selectedIndex < 0 )
            {
                options.Insert(1, new TableFilterValueOption(filter.Value, filter.Value));
                selectedIndex = 1;
            }
            else if( selectedIndex < 0 )
            {
                selectedIndex = 0;
            }

            List<string> labels = options.Select(option => option.Label).ToList();

            FirstStrikeDropdownField valueDropdown = new FirstStrikeDropdownField(
                labels,
                Mathf.Max(0, selectedIndex));
            valueDropdown.AddToClassList("widget-settings-filter-value");
            valueDropdown.AddToClassList("widget-settings-filter-value-dropdown");
            valueDropdown.AddToClassList("widget-settings-filter-control");

            valueDropdown.RegisterValueChangedCallback(_ =>
            {
                int index = valueDropdown.index;
                if( index < 0 || index >= options.Count )
                {
                    return;
                }

                filter.Value = options[index].Value;
                filter.Enabled = !string.IsNullOrWhiteSpace(filter.Value);
                onChanged?.Invoke();
            });

            valueCell.Add(valueDropdown);
            return;
        }

        // Every field that matches none of the cases above gets a free-text search field.
        TextField valueField = new TextField();
        valueField.textEdition.placeholder = "Enter Search Term";
        valueField.textEdition.hidePlaceholderOnFocus = false;
        // With isDelayed, the value-changed callback fires only when editing is committed, so the
        // filter and onChanged are updated once per edit instead of on every keystroke.
        valueField.isDelayed = true;
        valueField.SetValueWithoutNotify(filter.Value);
        valueField.EnableInClassList("widget-settings-filter-value-empty", string.IsNullOrWhiteSpace(filter.Value));
        valueField.AddToClassList("widget-settings-filter-value");
        valueField.AddToClassList("widget-settings-filter-control");

        // InputEvent fires on each keystroke, so the empty-style class follows what is typed
        // before the delayed value is committed.
        valueField.RegisterCallback<InputEvent>(evt =>
        {
            valueField.EnableInClassList("widget-settings-filter-value-empty", string.IsNullOrWhiteSpace(evt.newData));
        });

        valueField.RegisterValueChangedCallback(evt =>
        {
            filter.Value = evt.newValue;
            filter.Enabled = !string.IsNullOrWhiteSpace(filter.Value);
            valueField.EnableInClassList("widget-settings-filter-value-empty", string.IsNullOrWhiteSpace(filter.Value));
            onChanged?.Invoke();
        });

        valueCell.Add(valueField);
    }

    /// <summary>
    /// Wraps a control in a filter cell element that also carries the given cell-specific class.
    /// </summary>
    private VisualElement CreateFilterControlCell(VisualElement control, string cellClass)
    {
        VisualElement cell = new VisualElement();
        cell.AddToClassList("widget-settings-filter-cell");
        cell.AddToClassList(cellClass);
        cell.Add(control);
        return cell;
    }
}
