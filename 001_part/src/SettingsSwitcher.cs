/*
 * Fills a dropdown with the settings canvases named by their display names, and opens the canvas
 * picked from it through NextCanvas. Start must build the name-to-canvas map before the dropdown
 * is filled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class SettingsSwitcher : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown settingsOptions;
    private Dictionary<string, GameObject> settingsCanvases;

    private void Start()
    {
        FetchCanvases();
        PopulateSettingsDropdown();
    }

    private void FetchCanvases()
    {
        // Dictionary.Add throws if two canvases share a display name.
        settingsCanvases = new Dictionary<string, GameObject>();

        // Get canvases
        CanvasHeader[] canvases = ScriptMGR.Instance.canvasMGR.settingsCanvases;

        // Add canvases to dictionary
        foreach (CanvasHeader canvasHeader in canvases)
            settingsCanvases.Add(canvasHeader.displayName, canvasHeader.gameObject);
    }

    private void PopulateSettingsDropdown()
    {
        settingsOptions.ClearOptions();

        // Add canvases to dropdown
        if (settingsCanvases.Count > 0)
        {
            foreach (string canvasName in settingsCanvases.Keys)
                settingsOptions.options.Add(new TMP_Dropdown.OptionData(canvasName));
        }

        // Update dropdown to account setting
        UpdateDropdown(ScriptMGR.Instance.canvasMGR.accountSettings.GetComponent<CanvasHeader>().displayName);
    }

    public void SettingsOptionSelected(int option)
    {
        // Maps the chosen option's text back to its canvas.
        ScriptMGR.Instance.canvasMGR.NextCanvas(FetchMatchingCanvas(settingsOptions.options[option].text));
    }

    /// <summary>
    /// Public so other code can sync the shown entry. SetValueWithoutNotify keeps
    /// SettingsOptionSelected from firing again, and the match is on exact text.
    /// </summary>
    public void UpdateDropdown(string canvas)
    {
        // Find the given canvas
        int index = settingsOptions.options.FindIndex(option => option.text == canvas);

        // Change dropdown to given canvas, without notifying
        settingsOptions.SetValueWithoutNotify(index);
        settingsOptions.RefreshShownValue();
    }

    private GameObject FetchMatchingCanvas(string value)
    {
        // Search for canvas to match value
        foreach (KeyValuePair<string, GameObject> canvas in settingsCanvases)
        {
            if (canvas.Key == value)
                return canvas.Value;
        }

        // No match, return account settings
        return ScriptMGR.Instance.canvasMGR.accountSettings;
    }
}
