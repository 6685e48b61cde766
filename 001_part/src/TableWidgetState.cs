/*
 * Plain data holders for table widgets: a filter option whose value and label are never null, and
 * header display settings with their defaults.
 */
using System.Text.Json.Serialization;

public class TableFilterValueOption
{
    public string Value { get; }
    public string Label { get; }

    public TableFilterValueOption(string value, string label)
    {
        Value = value ?? "";
        Label = label ?? "";
    }
}

public class WidgetHeaderSettings
{
    public WidgetHeaderAlignment Alignment { get; set; } = WidgetHeaderAlignment.Center;
    public float Opacity { get; set; } = 0.5f;
    public string TitleOverride { get; set; } = "";
}
