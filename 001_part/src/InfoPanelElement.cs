/*
 * Builds a horizontal row of field elements from display configs. Only the visible fields are
 * created, and they are indexed by FieldId so values can be set by id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;

public class InfoPanelElement : VisualElement
{
    private readonly Dictionary<string, InfoFieldElement> fields = new Dictionary<string, InfoFieldElement>();
    public IEnumerable<InfoFieldElement> Fields => fields.Values;

    public InfoPanelElement(IEnumerable<FieldDisplayConfig> configs)
    {
        AddToClassList("info-row");

        style.flexDirection = FlexDirection.Row;

        foreach (FieldDisplayConfig config in configs.Where(config => config.Visible))
        {
            InfoFieldElement field = new InfoFieldElement(config);
            // If a FieldId repeats, the later field replaces the earlier one in the index, but
            // both stay in the row.
            fields[config.FieldId] = field;

            Add(field);
        }
    }

    public void SetValue(string fieldId, string value)
    {
        // Ids of hidden or unknown fields are ignored, so callers can set every field without
        // checking the configs.
        if (fields.TryGetValue(fieldId, out InfoFieldElement field))
        {
            field.SetValue(value);
        }
    }

    public InfoFieldElement GetField(string fieldId)
    {
        if (fields.TryGetValue(fieldId, out InfoFieldElement field))
        {
            return field;
        }

        return null;
    }
}
