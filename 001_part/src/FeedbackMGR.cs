/*
 * Collects feedback from a form and posts it as JSON with the user's bearer token, using a
 * coroutine. SubmitForm checks the session, copies the inputs into a FeedbackForm and disables the
 * submit button. SubmitFeedback sends the form and treats the submission as done only when both
 * the HTTP result and the response's success flag say so. On success the inputs are cleared and
 * the main menu canvas opens; on failure the button is re-enabled and the server's error or a
 * generic message is shown.
 */
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using System.Collections;
using System.Text;

public class FeedbackMGR : MonoBehaviour
{
  [SerializeField]
  private Button submitButton;
  [SerializeField]
  private TMP_InputField feedbackInput;
  [SerializeField]
  private TextMeshProUGUI feedbackStatus;
  [SerializeField]
  private TMP_InputField signatureInput;

  private const string FeedbackUrl =
      "https://firststrike.example/api/processFeedback.php";

  private FeedbackForm form;

  /// <summary>
  /// Start sets these defaults (share 0, type Question), and ChangeShare and ChangeType change them
  /// from the UI.
  /// </summary>
  private int selectedShare;
  private string selectedType;

  private void Start()
  {
    selectedShare = 0;
    selectedType = "Question";
    feedbackInput.characterLimit = 10000;
    signatureInput.characterLimit = 254;
  }

  private void OnEnable()
  {
    // Re-enables submission each time the panel appears, so a button left disabled by an earlier
    // submission is usable again.
    if (submitButton != null)
    {
      submitButton.interactable = true;
    }

    if (feedbackStatus != null)
    {
      feedbackStatus.text = "";
    }
  }

  public void ChangeType(string type)
  {
    selectedType = type;
  }

  public void ChangeShare(int share)
  {
    selectedShare = share;
  }

  public void SubmitForm()
  {
    if (!ScriptMGR.Instance.authenticationMGR.IsSignedIn ||
        string.IsNullOrWhiteSpace(ScriptMGR.Instance.authenticationMGR.AccessToken))
    {
      feedbackStatus.text =
          "Unable to submit feedback because your account session is unavailable.";
      return;
    }

    // The form is built here, so edits made while the request is in flight do not change what is
    // sent.
    form = new FeedbackForm();
    form.feedbackShare = selectedShare;
    form.appVersion = Application.version;
    form.feedbackCategory = selectedType;
    form.feedbackContent = feedbackInput.text;
    form.feedbackSignature = signatureInput.text;

    submitButton.interactable = false;
    feedbackStatus.text = "Submitting feedback...";

    StartCoroutine(SubmitFeedback());
  }

  public IEnumerator SubmitFeedback()
  {
    string json = JsonUtility.ToJson(form);
    using UnityWebRequest www = new(FeedbackUrl, "POST");
    {
      byte[] body = Encoding.UTF8.GetBytes(json);
      www.uploadHandler = new UploadHandlerRaw(body);
      www.downloadHandler = new DownloadHandlerBuffer();
      www.SetRequestHeader("Content-Type", "application/json");
      www.SetRequestHeader(
          "Authorization",
          "Bearer " + ScriptMGR.Instance.authenticationMGR.AccessToken);

      yield return www.SendWebRequest();

      FeedbackResponse response = null;
      // An empty or unparsable body leaves response null, which counts as a failure even when the
      // HTTP request succeeded.
      if (!string.IsNullOrWhiteSpace(www.downloadHandler.text))
      {
        try
        {
          response = JsonUtility.FromJson<FeedbackResponse>(
              www.downloadHandler.text);
        }
        catch
        {
          response = null;
        }
      }

      if (www.result == UnityWebRequest.Result.Success &&
          response != null &&
          response.success)
      {
        Debug.Log("Feedback submitted successfully.");
        feedbackInput.text = "";
        signatureInput.text = "";
        feedbackStatus.text = "";
        submitButton.interactable = true;
        ScriptMGR.Instance.canvasMGR.NextCanvas(
            ScriptMGR.Instance.canvasMGR.mainMenuCanvas);
      }
      else
      {
        submitButton.interactable = true;
        feedbackStatus.text =
            response != null && !string.IsNullOrWhiteSpace(response.error)
                ? response.error
                : "Feedback could not be submitted. Please try again.";
        Debug.LogWarning(
            $"Feedback submission failed: HTTP {www.responseCode} - " +
            feedbackStatus.text);
      }
    }
  }
}
