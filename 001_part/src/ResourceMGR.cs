/*
 * Holds inspector-assigned colours, a sprite and textures as public fields with no behaviour;
 * other scripts read them through ScriptMGR.Instance.resourceMGR.
 */
using UnityEngine;

public class ResourceMGR : MonoBehaviour
{
    public Color32 highlightOff;

    public Color32 highlightOn;

    [Header("Badge Colors")]
    public Color32 fullColor;

    public Color32 fadeColor;

    public Color32 whiteOff;

    public Color32 whiteOn;

    public Color32 goldOff;

    public Color32 goldOn;

    public Color32 redOff;

    public Color32 redOn;

    public Color32 blackOn;

    public Color32 blackOff;

    public Color32 silverOff;

    public Color32 silverOn;

    public Color32 mythicOff;

    public Color32 mythicOn;

    public Sprite defaultCardBack;

    public Texture2D cardBack;

    public Texture2D closeButton;
}
