/*
 * Plays the ButtonPressed trigger on this object's Animator and sets the cover image to
 * resourceMGR's highlight on or off color.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuPanel : MonoBehaviour
{
    [SerializeField]
    private Image buttonCover;

    public void TriggerPressed()
    {
        GetComponent<Animator>().SetTrigger("ButtonPressed");
    }

    public void ToggleHighlight(bool toOn)
    {
        if (toOn) buttonCover.color = ScriptMGR.Instance.resourceMGR.highlightOn;
        else buttonCover.color = ScriptMGR.Instance.resourceMGR.highlightOff;
    }
}
