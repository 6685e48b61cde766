using UnityEngine;

// used in combination with CanvasMGR to send switch Canvas requests from animated visuals
public class FadeCanvas : MonoBehaviour
{
    // method triggered by the fully black moment in the black-out transition between canvases
    public void TriggerSwap()
    {
        // calls method in CanvasMGR
        ScriptMGR.Instance.canvasMGR.SwitchCanvas();
    }

  /// <summary>
  /// Hiding the fade object is what ends IsTransitionInProgress and lets queued switches run.
  /// </summary>
  public void TransitionComplete()
  {
    this.gameObject.SetActive(false);
  }
}
