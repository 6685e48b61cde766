/*
 * Exposes a Toggle and its TextMeshPro label as public fields.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ToggleControl : MonoBehaviour
{
    public Toggle toggle;
    public TextMeshProUGUI label;
}
