/*
 * Drives the account settings panel, which has three independent sections: display name, recovery
 * email and password change. Each action awaits a call on the shared account or authentication
 * manager while isBusy is set, and every button is disabled until the call finishes. Recovery
 * email state is read from the account manager and drawn by RefreshRecoveryEmailDisplay. That
 * method also starts or stops a repeating poll, which runs only while a verification is pending
 * and the panel is enabled. The isRefreshingRecoveryEmail flag stops polls, focus events and the
 * refresh button from starting overlapping refreshes.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AccountSettingsCanvas : MonoBehaviour
{
    [Header("Display Name")]
    [SerializeField] private TMP_InputField displayNameInput;
    [SerializeField] private Button displayNameSaveBTN;
    [SerializeField] private TextMeshProUGUI displayNameMessage;

    [Header("Recovery Email")]
    [SerializeField] private Button recoveryEmailBTN;
    [SerializeField] private Button resendVerificationBTN;
    [SerializeField] private GameObject newEmailBTN;
    [SerializeField] private GameObject sendLinkBTN;
    [SerializeField] private TextMeshProUGUI recoveryEmailMessage;
    [SerializeField] private TMP_InputField recoveryEmailInput;

    [Header("Password")]
    [SerializeField] private TMP_InputField currentPasswordInput;
    [SerializeField] private TMP_InputField newPasswordInput;
    [SerializeField] private TMP_InputField confirmPasswordInput;
    [SerializeField] private Button changePasswordBTN;
    [SerializeField] private TextMeshProUGUI passwordMessage;

    /// <summary>
    /// Delay in seconds before the first poll and between later polls, as passed to
    /// InvokeRepeating.
    /// </summary>
    private const float recoveryEmailPollInterval = 5f;
    /// <summary>
    /// Set by SetBusy for the length of an awaited user action; RefreshButtons disables every
    /// button while it is true.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// True only while a RefreshRecoveryEmailState call is awaiting the manager, so at most one
    /// refresh is in flight.
    /// </summary>
    private bool isRefreshingRecoveryEmail;

    void OnEnable()
    {
        // The name field starts out holding the stored name, which leaves Save disabled until the
        // text is edited to something different.
        displayNameInput.text = ScriptMGR.Instance.accountMGR.IsAccountLoaded ? ScriptMGR.Instance.accountMGR.FirstStrikeName : string.Empty;
        recoveryEmailInput.text = string.Empty;
        currentPasswordInput.text = string.Empty;
        newPasswordInput.text = string.Empty;
        confirmPasswordInput.text = string.Empty;

        displayNameMessage.text = "Username must be 3–20 characters using letters, numbers, ., -, @, and _";
        recoveryEmailMessage.text = "A verified email address is only required for account/password recovery\r\nand access to certain community features";
        passwordMessage.text = "Password must be 8–30 characters, case-sensitive, and must contain at least\r\none uppercase letter, one lowercase letter, one number, and one symbol.";
        // The display refresh may refill the recovery email field and start polling, so it runs
        // before RefreshButtons evaluates that field.
        RefreshRecoveryEmailDisplay();
        RefreshButtons();
        // Starts a background refresh without waiting for it; passing false keeps the success
        // message hidden on a routine open.
        _ = RefreshRecoveryEmailState(false);
    }

    void OnDisable()
    {
        // Stops the repeating poll so no refresh is scheduled while the panel is off.
        CancelInvoke(nameof(PollRecoveryEmailStatus));
    }

    void OnApplicationFocus(bool hasFocus)
    {
        // Refreshes right away on regaining focus instead of waiting for the next poll tick, but
        // only if no other work is running.
        if (!hasFocus || !isActiveAndEnabled || isBusy || isRefreshingRecoveryEmail)
            return;

        if (string.IsNullOrWhiteSpace(ScriptMGR.Instance.accountMGR.PendingRecoveryEmail))
            return;

        _ = RefreshRecoveryEmailState(false);
    }

    #region InputChecks
    /// <summary>
    /// Replaces any earlier success or error message with the rules hint, then re-checks the
    /// buttons against the edited text.
    /// </summary>
    public void DisplayNameCheck()
    {
        displayNameMessage.text = "Username must be 3–20 characters using letters, numbers, ., -, @, and _";
        RefreshButtons();
    }

    public void RecoveryEmailCheck()
    {
        recoveryEmailMessage.text = "A verified email address is only required for account/password recovery\r\nand access to certain community features";
        RefreshButtons();
    }

    public void PasswordCheck()
    {
        passwordMessage.text = "Password must be 8–30 characters, case-sensitive, and must contain at least\r\none uppercase letter, one lowercase letter, one number, and one symbol.";
        RefreshButtons();
    }
    #endregion

    #region AccountManagement
    public async void SaveDisplayNamePressed()
    {
        if (isBusy)
            return;

        SetBusy(true);

        // The name is sent as typed, and any validation happens in the manager, whose LastError is
        // shown when the update fails.
        bool success = await ScriptMGR.Instance.accountMGR.UpdateFirstStrikeName(displayNameInput.text);
        if (success)
        {
            // Writes back the name the manager now holds, so the field matches it and
            // RefreshButtons leaves Save disabled.
            displayNameInput.text = ScriptMGR.Instance.accountMGR.FirstStrikeName;
            if (ScriptMGR.Instance.nameSelection != null)
            {
                ScriptMGR.Instance.nameSelection.SetAccountName(ScriptMGR.Instance.accountMGR.FirstStrikeName);
            }
            displayNameMessage.text = "Your display name has been updated.";
        }
        else
            displayNameMessage.text = ScriptMGR.Instance.accountMGR.LastError;

        SetBusy(false);
    }

    public async void RecoveryEmailPressed()
    {
        if (isBusy)
            return;

        // The address is trimmed before sending; blank input returns quietly without setting the
        // busy state.
        string requestedEmail = recoveryEmailInput.text.Trim();
        if (string.IsNullOrWhiteSpace(requestedEmail))
            return;

        SetBusy(true);

        bool success = await ScriptMGR.Instance.accountMGR.RequestRecoveryEmailVerification(requestedEmail);
        if (success)
        {
            recoveryEmailInput.text = string.Empty;
            recoveryEmailMessage.text = "Verification email has been sent.\r\nPlease check your inbox for link";
            // Redraws from the manager's updated state, which can put the pending address back in
            // the field and start polling.
            RefreshRecoveryEmailDisplay();
        }
        else
            recoveryEmailMessage.text = ScriptMGR.Instance.accountMGR.LastError;

        SetBusy(false);
    }

    public async void ResendVerificationPressed()
    {
        if (isBusy)
            return;

        // Resends to the manager's pending address, not to whatever is in the input field.
        string pendingEmail = ScriptMGR.Instance.accountMGR.PendingRecoveryEmail;
        if (string.IsNullOrWhiteSpace(pendingEmail))
            return;

        SetBusy(true);

        bool success = await ScriptMGR.Instance.accountMGR.RequestRecoveryEmailVerification(pendingEmail);
        recoveryEmailMessage.text = success ? "Verification email has been sent.\r\nPlease check your inbox for link" : ScriptMGR.Instance.accountMGR.LastError;
        RefreshRecoveryEmailDisplay();

        SetBusy(false);
    }

    public void RefreshRecoveryEmailPressed()
    {
        if (isBusy)
            return;

        // Passing true shows a confirmation message when the refresh succeeds.
        _ = RefreshRecoveryEmailState(true);
    }

    public async void ChangePasswordPressed()
    {
        if (isBusy)
            return;

        // This exact, case-sensitive check runs before any call and before the busy state is set,
        // so a mismatch never reaches the manager.
        if (newPasswordInput.text != confirmPasswordInput.text)
        {
            passwordMessage.text = "New passwords do not match. Please re-enter";
            return;
        }

        SetBusy(true);

        bool success = await ScriptMGR.Instance.authenticationMGR.UpdatePassword(currentPasswordInput.text, newPasswordInput.text);
        if (success)
        {
            // All three fields are cleared on success, so the button stays disabled until they are
            // filled again.
            currentPasswordInput.text = string.Empty;
            newPasswordInput.text = string.Empty;
            confirmPasswordInput.text = string.Empty;
            passwordMessage.text = "Your password has been changed.";
        }
        else
            passwordMessage.text = ScriptMGR.Instance.authenticationMGR.LastError;

        SetBusy(false);
    }
    #endregion

    /// <summary>
    /// Asks the manager to reload recovery email state and then redraws the section; showSuccess
    /// only decides whether a confirmation replaces the message.
    /// </summary>
    async Task RefreshRecoveryEmailState(bool showSuccess)
    {
        // A call made while an action or another refresh is running is dropped, not queued.
        if (!isActiveAndEnabled || isBusy || isRefreshingRecoveryEmail)
            return;

        isRefreshingRecoveryEmail = true;
        bool success = await ScriptMGR.Instance.accountMGR.RefreshRecoveryEmailState();

        // The panel may have been disabled during the await; the flag is still cleared so a later
        // enable can refresh again.
        if (!isActiveAndEnabled)
        {
            isRefreshingRecoveryEmail = false;
            return;
        }

        if (success)
        {
            RefreshRecoveryEmailDisplay();
            if (showSuccess)
                recoveryEmailMessage.text = "Recovery email status refreshed.";
        }
        else
            recoveryEmailMessage.text = ScriptMGR.Instance.accountMGR.LastError;

        isRefreshingRecoveryEmail = false;
        // On success the display refresh has already rescheduled polling; this call also
        // reschedules it after a failure.
        UpdateRecoveryEmailPolling();
    }

    /// <summary>
    /// Picks one of three states in order: pending verification, verified address, or none. Each
    /// state sets the field text, the message and which of the two email buttons is shown.
    /// </summary>
    public void RefreshRecoveryEmailDisplay()
    {
        bool hasPendingEmail = !string.IsNullOrWhiteSpace(ScriptMGR.Instance.accountMGR.PendingRecoveryEmail);

        // Defaults to the new-email button; only the pending state swaps in the send-link button.
        newEmailBTN.SetActive(true);
        sendLinkBTN.SetActive(false);

        if (hasPendingEmail)
        {
            recoveryEmailInput.text = ScriptMGR.Instance.accountMGR.PendingRecoveryEmail;
            newEmailBTN.SetActive(false);
            sendLinkBTN.SetActive(true);
            recoveryEmailMessage.text = "Verification for this email address is still pending\r\ncheck your inbox or resend link";
        }
        else if (ScriptMGR.Instance.accountMGR.RecoveryEmailVerified
            && !string.IsNullOrWhiteSpace(ScriptMGR.Instance.accountMGR.RecoveryEmail))
        {
            recoveryEmailInput.text = ScriptMGR.Instance.accountMGR.RecoveryEmail;
            recoveryEmailMessage.text = "This email has been verified\r\nEntering a new email address will replace this one once verified";
        }
        else
        {
            recoveryEmailInput.text = string.Empty;
            recoveryEmailMessage.text = "A verified email address is only required for account/password recovery\r\nand access to certain community features";
        }

        // Every redraw re-evaluates polling, so it starts when an address becomes pending and
        // stops once it does not.
        UpdateRecoveryEmailPolling();
    }

    void RefreshButtons()
    {
        // Account actions need both a loaded account and an active sign-in.
        bool accountLoaded = ScriptMGR.Instance.accountMGR.IsAccountLoaded && ScriptMGR.Instance.authenticationMGR.IsSignedIn;

        displayNameSaveBTN.interactable = !isBusy
            && accountLoaded
            && !string.IsNullOrWhiteSpace(displayNameInput.text)
            && displayNameInput.text != ScriptMGR.Instance.accountMGR.FirstStrikeName;

        recoveryEmailBTN.interactable = !isBusy
            && accountLoaded
            && !string.IsNullOrWhiteSpace(recoveryEmailInput.text)
            && recoveryEmailInput.text != ScriptMGR.Instance.accountMGR.RecoveryEmail;

        resendVerificationBTN.interactable = !isBusy
            && accountLoaded
            && !string.IsNullOrWhiteSpace(ScriptMGR.Instance.accountMGR.PendingRecoveryEmail);

        changePasswordBTN.interactable = !isBusy
            && accountLoaded
            && !string.IsNullOrWhiteSpace(currentPasswordInput.text)
            && !string.IsNullOrWhiteSpace(newPasswordInput.text)
            && !string.IsNullOrWhiteSpace(confirmPasswordInput.text);
    }

    void SetBusy(bool toBusy)
    {
        isBusy = toBusy;
        RefreshButtons();
    }

    void UpdateRecoveryEmailPolling()
    {
        // Cancelling first keeps repeated calls from stacking several repeating invokes and
        // restarts the 5-second timer.
        CancelInvoke(nameof(PollRecoveryEmailStatus));

        if (!isActiveAndEnabled || string.IsNullOrWhiteSpace(ScriptMGR.Instance.accountMGR.PendingRecoveryEmail))
            return;

        // The first poll fires 5 seconds after scheduling, then every 5 seconds until cancelled.
        InvokeRepeating(nameof(PollRecoveryEmailStatus), recoveryEmailPollInterval, recoveryEmailPollInterval);
    }

    void PollRecoveryEmailStatus()
    {
        // A tick is skipped while an action or a refresh is running; the next tick tries again.
        if (!isActiveAndEnabled || isBusy || isRefreshingRecoveryEmail)
            return;

        _ = RefreshRecoveryEmailState(false);
    }
}
