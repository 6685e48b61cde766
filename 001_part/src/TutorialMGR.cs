/*
 * Fills a dropdown with the tutorial canvases named by their display names, and opens the canvas
 * picked from it through NextCanvas. Start must build the name-to-canvas map before the dropdown
 * is filled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class TutorialMGR : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown tutorialOptions;
    private Dictionary<string, GameObject> tutorialCanvases;

    private void Start()
    {
        FetchCanvases();
        PopulateTutorialDropdown();
    }

    private void FetchCanvases()
    {
        // Dictionary.Add throws if two canvases share a display name.
        tutorialCanvases = new Dictionary<string, GameObject>();

        // Get canvases
        CanvasHeader[] canvases = ScriptMGR.Instance.canvasMGR.tutorialCanvases;

        // Add canvases to dictionary
        foreach (CanvasHeader canvasHeader in canvases)
            tutorialCanvases.Add(canvasHeader.displayName, canvasHeader.gameObject);
    }

    private void PopulateTutorialDropdown()
    {
        tutorialOptions.ClearOptions();

        // Add canvases to dropdown
        if (tutorialCanvases.Count > 0)
        {
            foreach (string canvasName in tutorialCanvases.Keys)
                tutorialOptions.options.Add(new TMP_Dropdown.OptionData(canvasName));
        }

        // Update dropdown to about page
        UpdateDropdown(ScriptMGR.Instance.canvasMGR.aboutPage.GetComponent<CanvasHeader>().displayName);
    }

    public void TutorialOptionSelected(int option)
    {
        // Maps the chosen option's text back to its canvas.
        ScriptMGR.Instance.canvasMGR.NextCanvas(FetchMatchingCanvas(tutorialOptions.options[option].text));
    }

    /// <summary>
    /// Public so other code can sync the shown entry. SetValueWithoutNotify keeps
    /// TutorialOptionSelected from firing again, and the match is on exact text.
    /// </summary>
    public void UpdateDropdown(string canvas)
    {
        // Find the given canvas
        int index = tutorialOptions.options.FindIndex(option => option.text == canvas);

        // Change dropdown to given canvas, without notifying
        tutorialOptions.SetValueWithoutNotify(index);
        tutorialOptions.RefreshShownValue();
    }

    private GameObject FetchMatchingCanvas(string value)
    {
        // Search for canvas to match value
        foreach (KeyValuePair<string, GameObject> canvas in tutorialCanvases)
        {
            if (canvas.Key == value)
                return canvas.Value;
        }

        // No match, return about page
        return ScriptMGR.Instance.canvasMGR.aboutPage;
    }
}
