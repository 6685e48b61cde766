/// <summary>
/// Returns the settings definition that a widget exposes.
/// </summary>
public interface IWidgetSettingsProvider
{
    WidgetSettingsDefinition GetSettingsDefinition();
}
