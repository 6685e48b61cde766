/*
 * Moves the UI between the main menu canvas and the data canvas. Each open method first chooses
 * what the historical-data screen shows, either a workspace section or an included workspace. It
 * then switches to the data canvas and activates that screen. Closing runs in reverse: it shuts
 * any open widget settings, deactivates the screen and returns to the main menu canvas.
 */
using UnityEngine;

public class DataStateMGR : MonoBehaviour
{
    public void OpenHistoricalData()
    {
        OpenHistoricalData(WorkspaceSection.MatchHistory);
    }

    public void OpenCollections()
    {
        OpenHistoricalData(WorkspaceSection.Collections);
    }

    public void OpenToolsAndResources()
    {
        OpenHistoricalData(WorkspaceSection.ToolsAndResources);
    }

    public void OpenCardCatalog(CardVersion cardVersion)
    {
        // A null card, or an included workspace 3 that fails to open, ends the call before
        // anything is queued or any canvas changes.
        if (cardVersion == null) return;
        if (!ScriptMGR.Instance.workspaceMGR.OpenIncludedWorkspace(3)) return;
        // The card is queued before the screen is switched to and activated.
        ScriptMGR.Instance.historicalDataUI.QueueCardSearchSelection(cardVersion);
        ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.dataCanvas);
        ScriptMGR.Instance.historicalDataUI.Activate();
    }

    private void OpenHistoricalData(WorkspaceSection section)
    {
        ScriptMGR.Instance.workspaceMGR.OpenWorkspaceSection(section);
        ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.dataCanvas);
        ScriptMGR.Instance.historicalDataUI.Activate();
    }

    /// <summary>
    /// Widget settings are closed before deactivation, so the settings panel does not stay open
    /// behind the main menu.
    /// </summary>
    public void CloseHistoricalData()
    {
        ScriptMGR.Instance.historicalDataUI.CloseWidgetSettings();
        ScriptMGR.Instance.historicalDataUI.Deactivate();
        ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.mainMenuCanvas);
    }
}
