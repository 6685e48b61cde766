/*
 * Lets the main window move across monitors and enables the switch button only when more than one
 * display is present. Display layout is re-read on start and on each focus gain, so monitors added
 * or removed while the app runs are reflected.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DisplayMGR : MonoBehaviour
{
    [SerializeField]
    private Button switchMonitorButton;

    [SerializeField]
    private TextMeshProUGUI singleMonitorMessage;

    /// <summary>
    /// Reused buffer that Screen.GetDisplayLayout refills on each call.
    /// </summary>
    private readonly List<DisplayInfo> displays = new List<DisplayInfo>();
    /// <summary>
    /// Stays set until the asynchronous move completes, so clicks during a move are ignored.
    /// </summary>
    private bool isMoving = false;

    private void Start()
    {
        RefreshMonitorButton();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            RefreshMonitorButton();
        }
    }

    public bool HasMultipleMonitors()
    {
        Screen.GetDisplayLayout(displays);
        return displays.Count > 1;
    }

    public void MoveToNextMonitor()
    {
        if (isMoving)
        {
            return;
        }

        Screen.GetDisplayLayout(displays);
        if (displays.Count < 2)
        {
            return;
        }

        DisplayInfo currentDisplay = Screen.mainWindowDisplayInfo;
        // FindIndex gives -1 if the current display is not in the list, and the next line then
        // picks index 0.
        int currentIndex = displays.FindIndex(display => display.Equals(currentDisplay));
        // Wraps around: with 3 displays and current index 2, (2 + 1) % 3 = 0.
        int nextIndex = (currentIndex + 1) % displays.Count;
        DisplayInfo nextDisplay = displays[nextIndex];

        isMoving = true;
        AsyncOperation moveOperation = Screen.MoveMainWindowTo(ref nextDisplay, Vector2Int.zero);
        moveOperation.completed += OnMoveCompleted;
    }

    private void OnMoveCompleted(AsyncOperation operation)
    {
        isMoving = false;
    }

    private void RefreshMonitorButton()
    {
        if (switchMonitorButton != null)
        {
            switchMonitorButton.interactable = HasMultipleMonitors();
            // Only the button is null-checked; the message is shown exactly when a single display
            // is present.
            singleMonitorMessage.gameObject.SetActive(!HasMultipleMonitors());
        }
    }
}
