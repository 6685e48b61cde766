/*
 * Per-canvas data that CanvasMGR reads: which shared controls to show, the canvas's header object
 * and its dropdown name.
 */
using UnityEngine;

public class CanvasHeader : MonoBehaviour
{
    public bool showBackButton;
    public bool showMenuButton;
    public bool showAccountDropdown;
    public bool showSettingsButton;
    public bool showAppControls;
    public GameObject menuHeader;
    public string displayName;
}
