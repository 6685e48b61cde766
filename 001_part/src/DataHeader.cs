/*
 * Runs the header of the historical data view. It shows the delete icon when the current workspace
 * can be deleted, and for Vanguard members it offers a button to make the selected card their
 * signature card. Workspace, selection and membership events all lead to RefreshSignatureButtons,
 * which hides both buttons, fetches fresh community info and then shows at most one of them. A
 * counter is bumped by each check, by disable and destroy, and by a button press, so late results
 * are ignored. Notifications clear themselves after 10 seconds.
 */
using UnityEngine;
using TMPro;
using System.Collections;

public class DataHeader : MonoBehaviour
{
  [SerializeField]
  private GameObject deleteDisplayIcon;
  [SerializeField]
  private GameObject signatureBTN;
  [SerializeField]
  private GameObject signatureMissingBTN;
  [SerializeField]
  private TextMeshProUGUI notificationDisplay;
  /// <summary>
  /// The latest selection from the historical data UI; it is cleared when the workspace changes.
  /// </summary>
  private CardVersion selectedCardVersion;
  private int signatureCheckVersion;

  private void Start()
  {
    SetDeleteIcon();
    ScriptMGR.Instance.workspaceMGR.WorkspaceChanged += OnWorkspaceChanged;
    signatureBTN.SetActive(false);
    signatureMissingBTN.SetActive(false);
    if (ScriptMGR.Instance.historicalDataUI != null)
    {
      ScriptMGR.Instance.historicalDataUI.WorkspaceCardSelectionChanged += OnWorkspaceCardSelectionChanged;
      // Applies the current selection right away, so the buttons reflect a selection made before
      // this subscription.
      OnWorkspaceCardSelectionChanged(
          ScriptMGR.Instance.historicalDataUI.CurrentWorkspaceCardSelection);
    }
    else
    {
      Debug.LogError("DataHeader: HistoricalDataUI reference is missing.");
    }

    ScriptMGR.Instance.membershipMGR.VanguardDataChanged += OnVanguardDataChanged;
  }

  private void OnDestroy()
  {
    ScriptMGR.Instance.workspaceMGR.WorkspaceChanged -= OnWorkspaceChanged;
    if (ScriptMGR.Instance.historicalDataUI != null)
    {
      ScriptMGR.Instance.historicalDataUI.WorkspaceCardSelectionChanged -=
          OnWorkspaceCardSelectionChanged;
    }

    signatureCheckVersion++;
    ScriptMGR.Instance.membershipMGR.VanguardDataChanged -= OnVanguardDataChanged;
  }

  private void OnWorkspaceChanged(WorkspaceConfig workspace)
  {
    SetDeleteIcon();
    selectedCardVersion = null;
    RefreshSignatureButtons();
  }

  private void OnWorkspaceCardSelectionChanged(CardVersion cardVersion)
  {
    selectedCardVersion = cardVersion;
    RefreshSignatureButtons();
  }

  public void BackButtonPressed()
  {
    ScriptMGR.Instance.dataStateMGR.CloseHistoricalData();
  }

  /// <summary>
  /// NotificationFade clears the message 10 seconds later.
  /// </summary>
  public void ShowNotification(string message)
  {
    notificationDisplay.text = message;
    StartCoroutine(NotificationFade());
  }

  private IEnumerator NotificationFade()
  {
    yield return new WaitForSeconds(10);
    notificationDisplay.text = string.Empty;
  }

  private void SetDeleteIcon()
  {
    deleteDisplayIcon.SetActive(
        ScriptMGR.Instance.workspaceMGR.CanDeleteCurrentWorkspace);
  }

  private void OnVanguardDataChanged()
  {
    RefreshSignatureButtons();
  }

  private async void RefreshSignatureButtons()
  {
    int requestVersion = ++signatureCheckVersion;
    signatureBTN.SetActive(false);
    signatureMissingBTN.SetActive(false);

    MembershipMGR membership = ScriptMGR.Instance.membershipMGR;
    CardVersion selectedCard = selectedCardVersion;
    // Both buttons stay hidden unless the member is Vanguard, the signature lookup has finished,
    // no assignment is pending and a card with a source is selected.
    if (!membership.IsVanguard || !membership.SignatureLookupComplete ||
        membership.IsSignatureAssignmentPending || selectedCard?.CardSource == null)
    {
      return;
    }

    string oracleID = selectedCard.CardSource.OracleID;
    if (string.IsNullOrWhiteSpace(oracleID) || string.IsNullOrWhiteSpace(selectedCard.CatalogID))
    {
      return;
    }

    // Forces a refresh rather than reusing earlier info.
    CardCommunityInfo communityInfo =
        await ScriptMGR.Instance.cardCommunityMGR.GetCardInfo(oracleID, forceRefresh: true);
    // The result is dropped if a newer check started, the header was disabled, or the selection
    // changed during the wait.
    if (requestVersion != signatureCheckVersion ||
        !isActiveAndEnabled ||
        selectedCard != selectedCardVersion)
    {
      return;
    }

    // Membership state is checked again because it can change during the await.
    if (!membership.IsVanguard || !membership.SignatureLookupComplete ||
        membership.IsSignatureAssignmentPending || communityInfo == null)
    {
      return;
    }

    bool hasSignatureCard = !string.IsNullOrWhiteSpace(membership.SignatureOracleID);
    bool isSignatureOracle = hasSignatureCard &&
        string.Equals(membership.SignatureOracleID, oracleID, System.StringComparison.Ordinal);
    // A card flagged as a signature that is not the member's own signature card gets no button.
    if (communityInfo.IsSignature && !isSignatureOracle)
    {
      return;
    }

    // The member's own signature printing gets no button, but another printing of the same card
    // does. For example, with signature printing X of card A, X shows nothing while printing Y of
    // A shows signatureBTN.
    if (isSignatureOracle && string.Equals(
        membership.SignatureCatalogID,
        selectedCard.CatalogID,
        System.StringComparison.Ordinal))
    {
      return;
    }

    if (hasSignatureCard)
    {
      signatureBTN.SetActive(true);
    }
    else
    {
      signatureMissingBTN.SetActive(true);
    }
  }

  private void OnEnable()
  {
    if (Application.isPlaying && ScriptMGR.Instance != null)
    {
      RefreshSignatureButtons();
    }
  }

  private void OnDisable()
  {
    signatureCheckVersion++;
    signatureBTN.SetActive(false);
    signatureMissingBTN.SetActive(false);
  }
  /// <summary>
  /// Acts only while one of the buttons is shown. Bumping the counter and hiding both buttons first
  /// stops a check that is still running from showing them again during the assignment.
  /// </summary>
  public async void SignatureButtonPressed()
  {
    MembershipMGR membership = ScriptMGR.Instance.membershipMGR;
    CardVersion selectedCard = selectedCardVersion;
    if (!isActiveAndEnabled ||
        !membership.IsVanguard ||
        !membership.SignatureLookupComplete ||
        membership.IsSignatureAssignmentPending ||
        selectedCard?.CardSource == null ||
        string.IsNullOrWhiteSpace(selectedCard.CatalogID))
    {
      return;
    }

    if (!signatureBTN.activeSelf && !signatureMissingBTN.activeSelf)
    {
      return;
    }

    string targetCatalogID = selectedCard.CatalogID;
    string cardName = selectedCard.CardSource.CardName;
    signatureCheckVersion++;
    signatureBTN.SetActive(false);
    signatureMissingBTN.SetActive(false);
    bool success = await membership.SetSignatureCard(targetCatalogID);
    // this == null catches a header destroyed during the await, because Unity's overloaded
    // equality reports a destroyed object as null.
    if (this == null || !isActiveAndEnabled)
    {
      return;
    }

    if (success)
    {
      ShowNotification(cardName + " is now your Vanguard Signature Card!");
    }
    else
    {
      // After a failure the buttons are recomputed so the user can try again.
      ShowNotification("Signature assignment failed: " + membership.LastSignatureError);
      RefreshSignatureButtons();
    }
  }
}
