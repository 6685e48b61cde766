/*
 * Wraps Unity Authentication so the rest of the program can initialize the services once, sign up,
 * sign in, change a password, sign out and restore a cached session. Initialize must succeed
 * before any other call reaches AuthenticationService.Instance. Each async operation calls it on
 * demand and then rechecks IsInitialized, so a failed initialization becomes a false result with
 * LastError set rather than an exception. The read-only properties guard every service read behind
 * IsInitialized, and each operation reports failure through a bool plus LastError.
 */
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

public class AuthenticationMGR : MonoBehaviour
{
    /// <summary>
    /// Set only after UnityServices.InitializeAsync completes. It stays false when that call
    /// throws, which the other methods use to detect that the services are unavailable.
    /// </summary>
    public bool IsInitialized { get; private set; }
    /// <summary>
    /// Checks IsInitialized first so AuthenticationService.Instance is never read before the
    /// services are ready; SessionTokenExists, AccessToken and PlayerId rely on the same guard.
    /// </summary>
    public bool IsSignedIn => IsInitialized && AuthenticationService.Instance.IsSignedIn;
    public bool SessionTokenExists =>
        IsInitialized && AuthenticationService.Instance.SessionTokenExists;
    /// <summary>
    /// Returns an empty string rather than null when no one is signed in, so callers can test it
    /// with string.IsNullOrWhiteSpace.
    /// </summary>
    public string AccessToken => IsSignedIn ? AuthenticationService.Instance.AccessToken : "";
    public string PlayerId => IsSignedIn ? AuthenticationService.Instance.PlayerId : "";
    /// <summary>
    /// Cleared at the start of each sign-up, sign-in, password update and session restore, and set
    /// on their failure paths; Initialize and SignOut never touch it.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Returns at once on repeat calls. A saved session token is restored right after
    /// initialization; ContinueSession does not loop back here because IsInitialized is already
    /// true by then.
    /// </summary>
    public async Task Initialize()
    {
        if (IsInitialized)
        {
            return;
        }

        try
        {
            await UnityServices.InitializeAsync();
            IsInitialized = true;

            if (SessionTokenExists)
            {
                await ContinueSession();
            }

            Debug.Log("UGS Authentication initialized.");

            if (IsSignedIn)
            {
                Debug.Log($"UGS session active. Player ID: {PlayerId}");
            }
            else
            {
                Debug.Log("UGS Authentication initialized with no active session.");
            }
        }
        catch (Exception error)
        {
            // Errors are only logged and IsInitialized stays false, so callers see the failure on
            // their recheck and report the services as unavailable.
            Debug.LogWarning($"Unable to initialize UGS Authentication: {error.Message}");
        }
    }

    public async Task<bool> SignUpWithUsernamePassword(string userName, string password)
    {
        LastError = "";

        if (!IsInitialized)
        {
            await Initialize();
        }

        // This second check catches the case where the Initialize call above swallowed an
        // exception.
        if (!IsInitialized)
        {
            LastError = "Authentication services are unavailable.";
            return false;
        }

        try
        {
            await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync(
                userName,
                password
            );
            Debug.Log($"UGS account created. Player ID: {PlayerId}");
            // Reports the actual signed-in state instead of assuming success once the call
            // returns.
            return IsSignedIn;
        }
        catch (AuthenticationException error)
        {
            // Authentication errors and request errors are handled the same way: the message goes
            // into LastError and false is returned.
            LastError = error.Message;
            Debug.LogWarning($"UGS account creation failed: {error.Message}");
            return false;
        }
        catch (RequestFailedException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS account creation failed: {error.Message}");
            return false;
        }
    }

    public async Task<bool> SignInWithUsernamePassword(string userName, string password)
    {
        LastError = "";

        if (!IsInitialized)
        {
            await Initialize();
        }

        if (!IsInitialized)
        {
            LastError = "Authentication services are unavailable.";
            return false;
        }

        try
        {
            await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(userName, password);
            Debug.Log($"UGS sign-in successful. Player ID: {PlayerId}");
            return IsSignedIn;
        }
        catch (AuthenticationException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS sign-in failed: {error.Message}");
            return false;
        }
        catch (RequestFailedException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS sign-in failed: {error.Message}");
            return false;
        }
    }

    public async Task<bool> UpdatePassword(string currentPassword, string newPassword)
    {
        LastError = "";

        if (!IsInitialized)
        {
            await Initialize();
        }

        if (!IsInitialized)
        {
            LastError = "Authentication services are unavailable.";
            return false;
        }

        // A password change applies to the current player, so an active session is required before
        // any request is sent.
        if (!IsSignedIn)
        {
            LastError = "A signed-in account is required.";
            return false;
        }

        // Blank or whitespace-only passwords are rejected locally without contacting the service.
        if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
        {
            LastError = "Current and new passwords are required.";
            return false;
        }

        try
        {
            await AuthenticationService.Instance.UpdatePasswordAsync(currentPassword, newPassword);
            Debug.Log("UGS password updated.");
            return true;
        }
        catch (AuthenticationException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS password update failed: {error.Message}");
            return false;
        }
        catch (RequestFailedException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS password update failed: {error.Message}");
            return false;
        }
    }

    public void SignOut()
    {
        if (!IsInitialized || !IsSignedIn)
        {
            return;
        }

        // Captured before signing out, because PlayerId returns an empty string once IsSignedIn
        // turns false.
        var previousPlayerID = PlayerId;
        AuthenticationService.Instance.SignOut();
        Debug.Log($"UGS signed out. Previous Player ID: {previousPlayerID}");
    }

    public async Task<bool> ContinueSession()
    {
        LastError = "";

        if (!IsInitialized)
        {
            await Initialize();
        }

        if (!IsInitialized)
        {
            LastError = "Authentication services are unavailable.";
            return false;
        }

        // Without a cached session token there is nothing to restore, so no sign-in request is
        // made.
        if (!SessionTokenExists)
        {
            LastError = "No saved authentication session is available.";
            return false;
        }

        try
        {
            // CreateAccount = false keeps this anonymous sign-in from creating a new player; it is
            // only meant to resume the player behind the cached session token.
            var options = new SignInOptions { CreateAccount = false };
            await AuthenticationService.Instance.SignInAnonymouslyAsync(options);
            Debug.Log($"UGS session restored. Player ID: {PlayerId}");
            return IsSignedIn;
        }
        catch (AuthenticationException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS session restoration failed: {error.Message}");
            return false;
        }
        catch (RequestFailedException error)
        {
            LastError = error.Message;
            Debug.LogWarning($"UGS session restoration failed: {error.Message}");
            return false;
        }
    }
}
