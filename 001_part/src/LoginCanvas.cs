/*
 * Drives a login panel that moves between a main page and the login, create, forgot-password and
 * forgot-username modes held in the state field, showing and hiding inputs and buttons for each
 * mode. Input-check handlers set three validity flags, and UnlockSubmit turns them into the
 * interactable state of the current mode's submit button. A second press of Login or Create in its
 * own mode runs an async attempt that first signs out any current session. On failure the attempt
 * shows the error, tries to bring back the earlier session and re-enables submit. On success it
 * resolves the account, runs post-login work and begins setup.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LoginCanvas : MonoBehaviour
{

    [SerializeField]
    private Button createFunction, loginFunction, recoveryFunction;

    [SerializeField]
    private GameObject backBTN, continueBTN, createBTN, emailBTN, forgotPasswordBTN, forgotUsernameBTN, loginBTN;

    [SerializeField]
    private TextMeshProUGUI emailMessage, errorMessage, nameMessage, passwordMessage, previousUserName;

    [SerializeField]
    private TMP_InputField passwordInput, recoveryEmailInput, userNameInput;

    /// <summary>
    /// These validity flags are set only by the input-check handlers and are cleared on reset or on
    /// entering a forgot mode; UnlockSubmit reads them according to the current mode.
    /// </summary>
    private bool validEmailEntry;
    private bool validNameEntry;
    private bool validPasswordEntry;
    /// <summary>
    /// The current mode; every button handler branches on it, and ResetLogin returns it to Main.
    /// </summary>
    private LoginCanvasState state;

    public void OnEnable()
    {
        // Each time the canvas is shown it starts again from the main page, so earlier inputs and
        // errors are discarded.
        ResetLogin();
    }
    //Clears inputs and resets to main page
    private void ResetLogin()
    {
        state = LoginCanvasState.Main;
        backBTN.SetActive(false);
        createBTN.SetActive(true);
        loginBTN.SetActive(true);
        passwordInput.text = string.Empty;
        userNameInput.text = string.Empty;
        errorMessage.text = string.Empty;
        validNameEntry = false;
        validPasswordEntry = false;
        recoveryEmailInput.text = string.Empty;
        recoveryEmailInput.gameObject.SetActive(false);
        passwordInput.gameObject.SetActive(false);
        userNameInput.gameObject.SetActive(false);
        createFunction.interactable = true;
        loginFunction.interactable = true;
        validEmailEntry = false;
        forgotPasswordBTN.SetActive(false);
        forgotUsernameBTN.SetActive(false);
        emailBTN.SetActive(false);
        emailMessage.text = string.Empty;
        emailMessage.gameObject.SetActive(false);
        nameMessage.gameObject.SetActive(false);
        passwordMessage.gameObject.SetActive(false);

        // The Continue button is not set above; this call decides it from the live session and
        // account state.
        SetContinueOption();
    }

    

    private void SetContinueOption()
    {
        // Show Continue if a session is signed in and account data is loaded.
        if (ScriptMGR.Instance.authenticationMGR.IsSignedIn && ScriptMGR.Instance.accountMGR.IsAccountLoaded)
        {
            previousUserName.text = ScriptMGR.Instance.accountMGR.FirstStrikeName;
            continueBTN.SetActive(true);
        }
        else
        {
            continueBTN.SetActive(false);
        }
    }
    public void ContinuePressed()
    {
        // This skips sign-in and goes to setup with the already loaded session, the same entry
        // point a successful login reaches.
        ScriptMGR.Instance.setupMGR.BeginSetup();
    }



    //Ignite login functionality
    public void LoginPressed()
    {
        // The first press only switches to Login mode and reveals the fields. Submit stays
        // non-interactable until both the name and password checks pass through UnlockSubmit.
        if (state == LoginCanvasState.Main)
        {
            state = LoginCanvasState.Login;
            backBTN.SetActive(true);
            createBTN.SetActive(false);
            continueBTN.SetActive(false);
            loginFunction.interactable = false;

            passwordInput.gameObject.SetActive(true);
            userNameInput.gameObject.SetActive(true);
            forgotPasswordBTN.SetActive(true);
            forgotUsernameBTN.SetActive(true);
        }
        else
        {
            // Submit is disabled before the attempt, so a repeated click cannot start a second
            // sign-in while the first is awaited; the failure path re-enables it through
            // UnlockSubmit.
            loginFunction.interactable = false;
            AttemptLogin();
        }
    }

    //Check info and login
    public async void AttemptLogin()
    {
        // This is remembered so that a failed attempt can try to restore the session that existed
        // before the sign-out below.
        bool switchingAccounts = ScriptMGR.Instance.authenticationMGR.IsSignedIn;
        if (switchingAccounts)
        {
            ScriptMGR.Instance.authenticationMGR.SignOut();
        }

        // The raw field text is sent with no trimming, so spaces typed around a name are passed on
        // as they are.
        if (await ScriptMGR.Instance.authenticationMGR.SignInWithUsernamePassword(userNameInput.text, passwordInput.text))
        {
            Debug.Log("LoginCanvas authenticated UGS Player ID: " + ScriptMGR.Instance.authenticationMGR.PlayerId);
            ScriptMGR.Instance.nameSelection.SetCredentialsName(userNameInput.text);
            // The credentials name is stored before the account is resolved; resolving then either
            // begins setup or writes an error.
            await ResolveFirstStrikeAccount();
        }
        else
        {
            // With no argument, RecordError shows the authentication manager's last error.
            RecordError();
            if (switchingAccounts)
            {
                // This is awaited before UnlockSubmit, so the button is re-enabled only after the
                // previous session has been resumed or the account has been cleared.
                await RestorePreviousSession();
            }
            UnlockSubmit();
        }

    }

    //Ignite create functionality
    public void CreatePressed()
    {
        // Create mode also shows the recovery email field. UnlockSubmit does not check the email
        // in this mode, so creation needs only a name and a password.
        if (state == LoginCanvasState.Main)
        {
            state = LoginCanvasState.Create;
            backBTN.SetActive(true);
            loginBTN.SetActive(false);
            continueBTN.SetActive(false);
            createFunction.interactable = false;

            passwordInput.gameObject.SetActive(true);
            recoveryEmailInput.gameObject.SetActive(true);
            userNameInput.gameObject.SetActive(true);
            emailMessage.text = "A verified email address is only required for account/password recovery and access to community features";
            emailMessage.gameObject.SetActive(true);
            nameMessage.gameObject.SetActive(true);
            passwordMessage.gameObject.SetActive(true);

        }
        else
        {
            createFunction.interactable = false;
            // As in login, the button is disabled before the async attempt and re-enabled on
            // failure.
            AttemptCreate();
        }
    }

    //Check info and create UGS username/password credentials.
    public async void AttemptCreate()
    {
        bool switchingAccounts = ScriptMGR.Instance.authenticationMGR.IsSignedIn;
        if (switchingAccounts)
        {
            ScriptMGR.Instance.authenticationMGR.SignOut();
        }

        if (await ScriptMGR.Instance.authenticationMGR.SignUpWithUsernamePassword(userNameInput.text, passwordInput.text))
        {
            Debug.Log("LoginCanvas created UGS Player ID: " + ScriptMGR.Instance.authenticationMGR.PlayerId);
            ScriptMGR.Instance.nameSelection.SetCredentialsName(userNameInput.text);
            // Verification for the recovery email is requested only after account resolution and
            // post-login work both succeed; a blank field skips it.
            await ResolveFirstStrikeAccount(recoveryEmailInput.text);
        }
        else
        {
            RecordError();
            if (switchingAccounts)
            {
                await RestorePreviousSession();
            }
            UnlockSubmit();
        }
    }

    //Records an authentication error, or the given (account) error
    private void RecordError(string message = null)
    {
        // A null message falls back to the authentication error, so account failures must pass
        // their own text, as ResolveFirstStrikeAccount does.
        message ??= ScriptMGR.Instance.authenticationMGR.LastError;
        Debug.LogWarning(message);
        errorMessage.text = message;
    }


    //Returns to initial menu
    public void BackPressed()
    {
        // Back from any mode, including the forgot modes, performs a full reset.
        ResetLogin();
    }


    //Checks for valid name entry
    public void UserNameCheck()
    {
        // Only empty or whitespace-only names are rejected: "   " gives false, while " a " gives
        // true.
        if (!string.IsNullOrWhiteSpace(userNameInput.text))
        {
            validNameEntry = true;
            // Clears any shown failure text once the field becomes usable, so a stale error
            // disappears while the user retypes.
            errorMessage.text = string.Empty;
        }
        else
        {
            validNameEntry = false;
        }
        UnlockSubmit();
    }

    //Checks for valid password entry
    public void PasswordCheck()
    {
        // Same rule as for the name: any non-blank password counts, and its length or content is
        // not checked here.
        if (!string.IsNullOrWhiteSpace(passwordInput.text))
        {
            validPasswordEntry = true;
            errorMessage.text = string.Empty;
        }
        else
        {
            validPasswordEntry = false;
        }
        UnlockSubmit();
    }

    //Activates functions if inputs are valid
    private void UnlockSubmit()
    {
        // Each mode gates its own button. Login and Create need a name and a password,
        // ForgotPassword needs a name and an email, and ForgotUsername needs only an email. In
        // Main nothing changes.
        if (state == LoginCanvasState.Login)
        {
            if (validNameEntry && validPasswordEntry)
            {
                loginFunction.interactable = true;
            }
            else
            {
                loginFunction.interactable = false;
            }
        }
        else if (state == LoginCanvasState.Create)
        {
            if (validNameEntry && validPasswordEntry)
            {
                createFunction.interactable = true;
            }
            else
            {
                createFunction.interactable = false;
            }
        }
        else if (state == LoginCanvasState.ForgotPassword)
        {
            if (validNameEntry && validEmailEntry)
            {
                recoveryFunction.interactable = true;
            }
            else
            {
                recoveryFunction.interactable = false;
            }
        }
        else if (state == LoginCanvasState.ForgotUsername)
        {
            if (validEmailEntry)
            {
                recoveryFunction.interactable = true;
            }
            else
            {
                recoveryFunction.interactable = false;
            }
        }
    }

    //Resolves the account data and proceeds to setup
    private async Task<bool> ResolveFirstStrikeAccount(string recoveryEmail = "")
    {
        // Each step must succeed before the next one runs; a false result stops the chain and
        // reports why.
        if (!await ScriptMGR.Instance.accountMGR.ResolveAccount())
        {
            RecordError(ScriptMGR.Instance.accountMGR.LastError);
            return false;
        }

        // This runs only after the account resolves. Its failure shows a fixed message because no
        // error text is read from the program manager.
        if (!await ScriptMGR.Instance.programMGR.LoginCompleted())
        {
            Debug.LogWarning("LoginCanvas: Post-login account initialization failed.");
            errorMessage.text = "Unable to initialize First Strike account data.";
            UnlockSubmit();
            return false;
        }

        // The shown name switches from the credentials name to the stored account name once
        // account data is loaded.
        ScriptMGR.Instance.nameSelection.SetAccountName(ScriptMGR.Instance.accountMGR.FirstStrikeName);

        if (!string.IsNullOrWhiteSpace(recoveryEmail))
        {
            await ScriptMGR.Instance.accountMGR.RequestRecoveryEmailVerification(recoveryEmail);
        }

        // Setup begins only at the end of a fully successful chain.
        ScriptMGR.Instance.setupMGR.BeginSetup();
        return true;
    }

    private async Task RestorePreviousSession()
    {
        // With no stored session token there is nothing to resume, so loaded account data is
        // cleared rather than kept for a session that no longer exists.
        if (!ScriptMGR.Instance.authenticationMGR.SessionTokenExists)
        {
            ScriptMGR.Instance.accountMGR.ClearAccount();
            return;
        }

        // A failed resume clears the account as well; a successful one keeps it.
        bool restored = await ScriptMGR.Instance.authenticationMGR.ContinueSession();
        if (!restored)
        {
            ScriptMGR.Instance.accountMGR.ClearAccount();
        }
    }

    public void ForgotPasswordPressed()
    {
        // The forgot buttons are shown only in Login mode. Here the username field stays visible
        // and keeps its text, because password recovery needs both a name and an email.
        state = LoginCanvasState.ForgotPassword;

        loginBTN.SetActive(false);
        forgotPasswordBTN.SetActive(false);
        forgotUsernameBTN.SetActive(false);
        
        passwordInput.text = string.Empty;
        passwordInput.gameObject.SetActive(false);

        recoveryEmailInput.text = string.Empty;
        recoveryEmailInput.gameObject.SetActive(true);

        emailBTN.SetActive(true);

        recoveryFunction.interactable = false;
        emailMessage.text = string.Empty;
        emailMessage.gameObject.SetActive(false);
        // validNameEntry is kept, so a name already typed in Login mode counts toward enabling
        // recovery.
        validPasswordEntry = false;
        validEmailEntry = false;
        // Because the email flag was just cleared, this leaves recovery disabled until an email is
        // typed.
        UnlockSubmit();
    }

    public void ForgotUsernamePressed()
    {
        state = LoginCanvasState.ForgotUsername;

        loginBTN.SetActive(false);
        forgotPasswordBTN.SetActive(false);
        forgotUsernameBTN.SetActive(false);
        passwordInput.text = string.Empty;
        passwordInput.gameObject.SetActive(false);

        // Only the email is needed here. validNameEntry is left as it is, but UnlockSubmit ignores
        // it in ForgotUsername mode.
        userNameInput.gameObject.SetActive(false);

        recoveryEmailInput.text = string.Empty;
        recoveryEmailInput.gameObject.SetActive(true);

        emailBTN.SetActive(true);

        recoveryFunction.interactable = false;
        emailMessage.text = string.Empty;
        emailMessage.gameObject.SetActive(false);
        validPasswordEntry = false;
        validEmailEntry = false;
        UnlockSubmit();
    }

    public void RecoveryEmailCheck()
    {
        // Any non-blank text counts; no email format is checked here.
        validEmailEntry = !string.IsNullOrWhiteSpace(recoveryEmailInput.text);
        errorMessage.text = string.Empty;
        UnlockSubmit();
    }


    public async void RecoveryPressed()
    {
        // Disabled while the request runs so it cannot be sent twice; it is re-enabled only on
        // failure.
        recoveryFunction.interactable = false;
        emailMessage.text = string.Empty;
        emailMessage.gameObject.SetActive(false);

        bool recoveryRequested;
        if (state == LoginCanvasState.ForgotPassword)
        {
            recoveryRequested = await ScriptMGR.Instance.accountMGR.RequestPasswordReset(
                userNameInput.text,
                recoveryEmailInput.text);
        }
        else if (state == LoginCanvasState.ForgotUsername)
        {
            recoveryRequested = await ScriptMGR.Instance.accountMGR.RequestUsernameRecovery(recoveryEmailInput.text);
        }
        else
        {
            // Outside the two forgot modes nothing is sent, and the button stays disabled.
            return;
        }

        if (!recoveryRequested)
        {
            // On failure the inputs stay visible next to the account manager's error, so the user
            // can edit them and retry.
            emailMessage.text = ScriptMGR.Instance.accountMGR.LastError;
            emailMessage.gameObject.SetActive(true);
            UnlockSubmit();
            return;
        }

        // On success the inputs and the email button are hidden and only the message remains; Back
        // resets the page.
        userNameInput.gameObject.SetActive(false);
        recoveryEmailInput.gameObject.SetActive(false);
        emailBTN.SetActive(false);

        if (state == LoginCanvasState.ForgotPassword)
        {
            // The wording does not reveal whether any account matched.
            emailMessage.text = "If the information matches a recoverable First Strike account, password reset instructions have been sent.";
        }
        else
        {
            emailMessage.text = "If that email is associated with recoverable First Strike accounts, the associated usernames have been sent.";
        }

        emailMessage.gameObject.SetActive(true);
    }

}
