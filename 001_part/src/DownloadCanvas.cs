/*
 * Download overlay, hidden on Start, that shows a status message and a percentage; for example,
 * progress 0.456 displays "46% Complete".
 */
using UnityEngine;
using TMPro;

public class DownloadCanvas : MonoBehaviour
{
  [SerializeField]
  private TextMeshProUGUI progressMessage;
  [SerializeField]
  private TextMeshProUGUI statusMessage;

  public void Start()
  {
    gameObject.SetActive(false);
  }

  public void ChangeMessage(string message)
  {
    statusMessage.text = message;
  }

  public void SetDownloadProgress(float progress)
  {
    progressMessage.text = Mathf.RoundToInt(progress * 100f).ToString() + "% Complete";
  }
}
