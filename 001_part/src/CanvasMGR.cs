/*
 * Switches between full-screen canvases behind a fade, one transition at a time. NextCanvas
 * records the target canvas and its header, then turns on the partial fade when the header stays
 * the same and the total fade otherwise. FadeCanvas.TriggerSwap calls SwitchCanvas, which at the
 * end of the frame hides the old canvas and header, shows the new ones, sets the shared controls
 * from the CanvasHeader, updates the settings or tutorials dropdown and logs the visit. A
 * transition counts as running while either fade object is active, so a request made then is held
 * and replayed once both fades are off.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class CanvasMGR : MonoBehaviour
{
    [SerializeField] private DefaultHeader backgroundControls;
    public GameObject aboutPage, accountSettings, alphaScreening, arenaAccountsCanvas, arenaNotDetected, arenaSetup, arenaTroubleshooting,
                        colorSchemes, dataCanvas, displayControlCanvas, displaySettings, downloadCanvas, fadePartial, fadeTotal, feedbackCanvas,
                        goldDisplayCanvas, loginCanvas, mainMenuCanvas, nameSelectionCanvas, privacyPolicy, resourceTools,
                        settingsHeader, tutorialProgramHeader, tutorialsHeader, underConstructionCanvas, updateCanvas, vanguardOffer, vanguardPurchase, whatsNewCanvas;

    public CanvasHeader[] settingsCanvases;
    public CanvasHeader[] tutorialCanvases;

    private Coroutine pendingCanvasRoutine;
    private GameObject currentCanvas, currentHeader, nextCanvas, nextHeader, pendingCanvas, previousCanvas;
    

    // Start is called before the first frame update
    void Start()
    {
        // If SwitchCanvas runs before any NextCanvas call, it shows the update canvas, and Back
        // leads to the main menu until a second switch has happened.
        nextCanvas = updateCanvas;
        previousCanvas = mainMenuCanvas;
    }

    public void NextCanvas(GameObject canvas)
    {
        if (IsTransitionInProgress())
        {
            // Only the latest request is kept: a newer call during the same fade replaces it, and
            // a single coroutine serves them all.
            pendingCanvas = canvas;

            if (pendingCanvasRoutine == null)
            {
                pendingCanvasRoutine = StartCoroutine(ProcessPendingCanvas());
            }

            return;
        }

        BeginCanvasTransition(canvas);
    }

    private void BeginCanvasTransition(GameObject canvas)
    {
        nextCanvas = canvas;
        nextHeader = canvas.GetComponent<CanvasHeader>().menuHeader;

        // A shared non-null header picks the partial fade; any other case, including no header on
        // either side, picks the total fade.
        if (currentHeader != null &&
            nextHeader != null &&
            currentHeader == nextHeader)
        {
            fadePartial.SetActive(true);
        }
        else
        {
            fadeTotal.SetActive(true);
        }
    }

    private IEnumerator ProcessPendingCanvas()
    {
        while (IsTransitionInProgress())
        {
            yield return null;
        }

        GameObject requestedCanvas = pendingCanvas;
        pendingCanvas = null;
        // Cleared before the transition starts, so a request made after this point starts a new
        // waiting coroutine.
        pendingCanvasRoutine = null;

        // A queued request for the canvas already showing is dropped.
        if (requestedCanvas == null || requestedCanvas == currentCanvas)
        {
            yield break;
        }

        BeginCanvasTransition(requestedCanvas);
    }

    public void SwitchCanvas()
    {
        StartCoroutine(ExecuteCanvasSwitch());
    }

    private IEnumerator ExecuteCanvasSwitch()
    {
        yield return new WaitForEndOfFrame();
        GameObject previouslyVisibleCanvas = currentCanvas;

        // deactivates the old canvas
        if (currentCanvas != null)
        {
            // previousCanvas is the canvas that BackButtonPressed returns to.
            previousCanvas = currentCanvas;
            currentCanvas.SetActive(false);

            if (currentHeader != null)
            {
                currentHeader.SetActive(false);
            }
        }

        // sets the new canvas
        currentCanvas = nextCanvas;
        currentHeader = nextHeader;
        SetBasicControls();
        currentCanvas.SetActive(true);

        if (currentHeader != null)
        {
            currentHeader.SetActive(true);

            if (currentHeader == settingsHeader)
            {
                ScriptMGR.Instance.settingsSwitcher.UpdateDropdown(currentCanvas.GetComponent<CanvasHeader>().displayName);
            }
            else if (currentHeader == tutorialsHeader)
            {
                ScriptMGR.Instance.tutorialMGR.UpdateDropdown(currentCanvas.GetComponent<CanvasHeader>().displayName);
            }
        }

        // Only a real change of canvas is logged, and only when the telemetry manager exists.
        if (currentCanvas != previouslyVisibleCanvas &&
            ScriptMGR.Instance.telemetryDatabaseMGR != null)
        {
            ScriptMGR.Instance.telemetryDatabaseMGR.RecordCanvasVisit(
                currentCanvas.name);
        }
    }

    public bool IsCanvasAlreadyShowing(GameObject canvas)
    {
        return canvas == currentCanvas;
    }

    public bool IsTransitionInProgress()
    {
        return fadePartial.activeSelf || fadeTotal.activeSelf;
    }

    private void SetBasicControls()
    {
        CanvasHeader canvasHeader = currentCanvas.GetComponent<CanvasHeader>();
        backgroundControls.SetBackButton(canvasHeader.showBackButton);
        backgroundControls.SetMenuButton(canvasHeader.showMenuButton);
        backgroundControls.SetAccountDropdown(canvasHeader.showAccountDropdown);
        backgroundControls.SetSettingsButton(canvasHeader.showSettingsButton);
        backgroundControls.SetAppControls(canvasHeader.showAppControls);
    }

    public void BackButtonPressed()
    {
        NextCanvas(previousCanvas);
    }
}
