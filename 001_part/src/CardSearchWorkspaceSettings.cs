/*
 * Settings for a card search workspace widget: header, an optional result spacing override, a
 * record limit of 10 by default, and set-type filter switches.
 */
using System.Collections.Generic;

public class CardSearchWorkspaceSettings
{
    public int? ResultSpacingOverride { get; set; }
    public WidgetHeaderSettings Header { get; set; } = new WidgetHeaderSettings();
    public int RecordLimit { get; set; } = 10;
    public List<string> DisabledSetTypes { get; set; } = new List<string>();
    public bool FilterSetListByType { get; set; } = true;
    public bool FilterResultsBySetType { get; set; } = true;
}
