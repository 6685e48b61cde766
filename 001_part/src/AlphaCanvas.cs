/*
 * Runs the alpha access form, which needs three acknowledgement toggles plus at least one of three
 * activity toggles. CompleteCheck swaps the incomplete and completed sections to match.
 * SubmitPressed sends the chosen access group and the toggle values to the account manager. On
 * success it clears the form and moves setup on to its next step.
 */
using UnityEngine;
using UnityEngine.UI;

public class AlphaCanvas : MonoBehaviour
{
    [SerializeField] GameObject completedSection;
    [SerializeField] GameObject incompleteSection;

    [SerializeField] Toggle alphaAcknowledgement;
    [SerializeField] Toggle dataSharingAcknowledgement;
    [SerializeField] Toggle ageVerification;

    [SerializeField] Toggle activePlayer;
    [SerializeField] Toggle inactivePlayer;
    [SerializeField] Toggle nonPlayer;

    /// <summary>
    /// Holds the last activity level chosen; until SetActivityLevel runs it stays at AccessGroup's
    /// zero value.
    /// </summary>
    AccessGroup tempAccess;

    public void SetActivityLevel(int level)
    {
        // The int is cast directly, so the caller must pass a value that matches an AccessGroup
        // member.
        tempAccess = (AccessGroup)level;
        CompleteCheck();
    }

    public void CompleteCheck()
    {
        bool formComplete =
            alphaAcknowledgement.isOn 
            && dataSharingAcknowledgement.isOn 
            && ageVerification.isOn
            && (activePlayer.isOn || inactivePlayer.isOn || nonPlayer.isOn);
        
        incompleteSection.SetActive(!formComplete);
        completedSection.SetActive(formComplete);
    }

    void ClearForm()
    {
        alphaAcknowledgement.isOn = false;
        dataSharingAcknowledgement.isOn = false;
        ageVerification.isOn = false;

        activePlayer.isOn = false;
        inactivePlayer.isOn = false;
        nonPlayer.isOn = false;
    }

    #region Submissions
    public async void SubmitPressed()
    {
        bool success = await ScriptMGR.Instance.accountMGR.SubmitAlphaQualifications(tempAccess, ageVerification.isOn, alphaAcknowledgement.isOn, dataSharingAcknowledgement.isOn);
        if (!success)
        {
            // On failure the error is only logged, and the form is left filled so it can be
            // submitted again.
            Debug.LogWarning(ScriptMGR.Instance.accountMGR.LastError);
            return;
        }

        ClearForm();
        ScriptMGR.Instance.setupMGR.ProcessNext();
    }
    #endregion
}
