/*
 * Shows the application's version string on a text label each time this page is enabled.
 */
using TMPro;
using UnityEngine;

public class AboutPage : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI versionDisplay;

    public void OnEnable()
    {
        versionDisplay.text = "Version " + Application.version;
    }
}
