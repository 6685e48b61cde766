using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Holds the First Strike account that belongs to the signed-in UGS player: its user ID, display
/// name, recovery e-mail state and the setup requirements the backend still asks for. Every call
/// goes to the backend with the UGS access token; on failure the previous state stays as it was
/// and LastError explains why.
/// </summary>
public class AccountMGR : MonoBehaviour
{
    /// <summary>
    /// One setup step the backend still requires. Field names mirror the JSON keys because
    /// JsonUtility matches them by name.
    /// </summary>
    [Serializable]
    public class AccountRequirement
    {
        public string requirementKey;
        public bool isBlocking;
    }

    /// <summary>
    /// Every account endpoint answers with this shape and fills only the fields it knows.
    /// </summary>
    [Serializable]
    private class AccountResponse
    {
        public bool success;
        public string error;
        public string firstStrikeUserId;
        public string firstStrikeName;
        public string recoveryEmail;
        public bool recoveryEmailVerified;
        public string pendingRecoveryEmail;
        public List<AccountRequirement> requirements;
    }

    [Serializable]
    private class NameUpdateRequest
    {
        public string firstStrikeName;
    }

    [Serializable]
    private class RecoveryEmailRequest
    {
        public string email;
    }

    [Serializable]
    private class PasswordResetRequest
    {
        public string userName;
        public string email;
    }

    [Serializable]
    private class RequirementCompletionRequest
    {
        public string requirementKey;
    }

    [Serializable]
    private class AlphaQualificationsRequest
    {
        public string accessGroup;
        public bool ageVerified;
        public bool alphaAcknowledged;
        public bool dataSharingAcknowledged;
    }

    private const string resolveAccountUrl =
        "https://firststrike.example/api/resolveAccount.php";

    private const string updateNameUrl =
        "https://firststrike.example/api/updateFirstStrikeName.php";

    private const string recoveryEmailVerificationUrl =
        "https://firststrike.example/api/requestRecoveryEmailVerification.php";

    private const string recoveryEmailStateUrl =
        "https://firststrike.example/api/getRecoveryEmailState.php";

    private const string passwordResetUrl =
        "https://firststrike.example/api/requestPasswordReset.php";

    private const string usernameRecoveryUrl =
        "https://firststrike.example/api/requestUsernameRecovery.php";

    private const string accountRequirementsUrl =
        "https://firststrike.example/api/getAccountRequirements.php";

    private const string completeRequirementUrl =
        "https://firststrike.example/api/completeAccountRequirement.php";

    private const string alphaQualificationsUrl =
        "https://firststrike.example/api/submitAlphaQualifications.php";

    private const string privacyPolicyAccepted = "PrivacyPolicyAccepted";
    private const string alphaQualificationsSubmitted = "AlphaQualificationsSubmitted";
    private const int requestTimeoutSeconds = 15;

    private readonly List<AccountRequirement> outstandingRequirements = new List<AccountRequirement>();
    /// <summary>
    /// The UGS player the loaded account belongs to, so a sign-in as someone else never reuses it.
    /// </summary>
    private string loadedPlayerID = "";

    public bool IsAccountLoaded { get; private set; }
    public string FirstStrikeUserID { get; private set; } = "";
    public string FirstStrikeName { get; private set; } = "";
    /// <summary>
    /// The verified recovery address; blank when none has been verified.
    /// </summary>
    public string RecoveryEmail { get; private set; } = "";
    public bool RecoveryEmailVerified { get; private set; }
    /// <summary>
    /// An address waiting for its verification link; blank when none is pending.
    /// </summary>
    public string PendingRecoveryEmail { get; private set; } = "";
    /// <summary>
    /// Kept current locally as requirements are completed, because setup walks it again without
    /// reloading.
    /// </summary>
    public IReadOnlyList<AccountRequirement> OutstandingRequirements => outstandingRequirements;
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Loads, or lets the backend create, the First Strike account of the signed-in UGS player, and
    /// then loads its membership. A membership failure leaves membership at its restrictive
    /// defaults and does not fail the account.
    /// </summary>
    public async Task<bool> ResolveAccount()
    {
        LastError = "";
        var authentication = ScriptMGR.Instance.authenticationMGR;

        if (!authentication.IsSignedIn || string.IsNullOrWhiteSpace(authentication.AccessToken))
        {
            LastError = "A signed-in UGS account is required.";
            return false;
        }

        // An account loaded for another player is dropped before anything else is asked.
        if (IsAccountLoaded && loadedPlayerID != authentication.PlayerId)
        {
            ClearAccount();
        }

        var playerID = authentication.PlayerId;
        var response = await SendRequest(resolveAccountUrl, null, true);

        if (response == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(response.firstStrikeUserId))
        {
            LastError = "Backend returned no First Strike user ID.";
            Debug.LogWarning(LastError);
            return false;
        }

        if (IsAccountLoaded && FirstStrikeUserID != response.firstStrikeUserId)
        {
            ClearAccount();
        }

        FirstStrikeUserID = response.firstStrikeUserId;
        FirstStrikeName = response.firstStrikeName ?? "";
        ApplyRecoveryEmailState(response);
        loadedPlayerID = playerID;
        IsAccountLoaded = true;
        Debug.Log($"First Strike account loaded. User ID: {FirstStrikeUserID}");

        var membershipMGR = ScriptMGR.Instance.membershipMGR;

        if (!await membershipMGR.RefreshMembership())
        {
            Debug.LogWarning($"AccountMGR: Membership was not loaded. {membershipMGR.LastError}");
        }

        return true;
    }

    /// <summary>
    /// Forgets the loaded account and its membership; nothing is sent to the backend.
    /// </summary>
    public void ClearAccount()
    {
        IsAccountLoaded = false;
        FirstStrikeUserID = "";
        FirstStrikeName = "";
        RecoveryEmail = "";
        RecoveryEmailVerified = false;
        PendingRecoveryEmail = "";
        outstandingRequirements.Clear();
        loadedPlayerID = "";
        LastError = "";
        ScriptMGR.Instance.membershipMGR.ClearMembership();
    }

    /// <summary>
    /// Afterwards FirstStrikeName holds the name as the backend stored it.
    /// </summary>
    public async Task<bool> UpdateFirstStrikeName(string firstStrikeName)
    {
        LastError = "";

        if (!RequireLoadedAccount())
        {
            return false;
        }

        var requestedName = firstStrikeName?.Trim() ?? "";

        if (requestedName.Length == 0)
        {
            LastError = "A First Strike name is required.";
            return false;
        }

        var response = await SendRequest(
            updateNameUrl,
            new NameUpdateRequest { firstStrikeName = requestedName },
            true
        );

        if (response == null)
        {
            return false;
        }

        FirstStrikeName = string.IsNullOrWhiteSpace(response.firstStrikeName)
            ? requestedName
            : response.firstStrikeName;
        return true;
    }

    /// <summary>
    /// Sends a verification link; the address stays pending until the link is opened.
    /// </summary>
    public async Task<bool> RequestRecoveryEmailVerification(string email)
    {
        LastError = "";

        if (!RequireLoadedAccount())
        {
            return false;
        }

        var requestedEmail = email?.Trim() ?? "";

        if (requestedEmail.Length == 0)
        {
            LastError = "An e-mail address is required.";
            return false;
        }

        var response = await SendRequest(
            recoveryEmailVerificationUrl,
            new RecoveryEmailRequest { email = requestedEmail },
            true
        );

        if (response == null)
        {
            return false;
        }

        PendingRecoveryEmail = string.IsNullOrWhiteSpace(response.pendingRecoveryEmail)
            ? requestedEmail
            : response.pendingRecoveryEmail;
        return true;
    }

    /// <summary>
    /// Re-reads the verified and pending recovery addresses.
    /// </summary>
    public async Task<bool> RefreshRecoveryEmailState()
    {
        LastError = "";

        if (!RequireLoadedAccount())
        {
            return false;
        }

        var response = await SendRequest(recoveryEmailStateUrl, null, true);

        if (response == null)
        {
            return false;
        }

        ApplyRecoveryEmailState(response);
        return true;
    }

    /// <summary>
    /// Needs no sign-in. Success only means the request was accepted, never that an account
    /// matched.
    /// </summary>
    public async Task<bool> RequestPasswordReset(string userName, string email)
    {
        LastError = "";

        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(email))
        {
            LastError = "A username and an e-mail address are required.";
            return false;
        }

        var response = await SendRequest(
            passwordResetUrl,
            new PasswordResetRequest { userName = userName.Trim(), email = email.Trim() },
            false
        );

        return response != null;
    }

    /// <summary>
    /// Needs no sign-in. Success only means the request was accepted, never that an account
    /// matched.
    /// </summary>
    public async Task<bool> RequestUsernameRecovery(string email)
    {
        LastError = "";

        if (string.IsNullOrWhiteSpace(email))
        {
            LastError = "An e-mail address is required.";
            return false;
        }

        var response = await SendRequest(
            usernameRecoveryUrl,
            new RecoveryEmailRequest { email = email.Trim() },
            false
        );

        return response != null;
    }

    /// <summary>
    /// Replaces OutstandingRequirements with the list the backend reports, in its order.
    /// </summary>
    public async Task<bool> LoadOutstandingRequirements()
    {
        LastError = "";

        if (!RequireLoadedAccount())
        {
            return false;
        }

        var response = await SendRequest(accountRequirementsUrl, null, true);

        if (response == null)
        {
            return false;
        }

        outstandingRequirements.Clear();

        if (response.requirements != null)
        {
            outstandingRequirements.AddRange(response.requirements);
        }

        return true;
    }

    public async Task<bool> CompleteAccountRequirement(string requirementKey)
    {
        LastError = "";

        if (!RequireLoadedAccount())
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(requirementKey))
        {
            LastError = "A requirement key is required.";
            return false;
        }

        var response = await SendRequest(
            completeRequirementUrl,
            new RequirementCompletionRequest { requirementKey = requirementKey },
            true
        );

        if (response == null)
        {
            return false;
        }

        RemoveRequirement(requirementKey);
        return true;
    }

    /// <summary>
    /// The alpha form accepts the privacy policy too, so both requirements are cleared on success;
    /// otherwise setup would return to the same form.
    /// </summary>
    public async Task<bool> SubmitAlphaQualifications(
        AccessGroup accessGroup,
        bool ageVerified,
        bool alphaAcknowledged,
        bool dataSharingAcknowledged
    )
    {
        LastError = "";

        if (!RequireLoadedAccount())
        {
            return false;
        }

        var response = await SendRequest(
            alphaQualificationsUrl,
            new AlphaQualificationsRequest
            {
                accessGroup = accessGroup.ToString(),
                ageVerified = ageVerified,
                alphaAcknowledged = alphaAcknowledged,
                dataSharingAcknowledged = dataSharingAcknowledged
            },
            true
        );

        if (response == null)
        {
            return false;
        }

        RemoveRequirement(privacyPolicyAccepted);
        RemoveRequirement(alphaQualificationsSubmitted);
        return true;
    }

    // -- Custom Methods -- //

    private bool RequireLoadedAccount()
    {
        var authentication = ScriptMGR.Instance.authenticationMGR;

        if (
            !IsAccountLoaded
            || !authentication.IsSignedIn
            || string.IsNullOrWhiteSpace(authentication.AccessToken)
        )
        {
            LastError = "A signed-in First Strike account is required.";
            return false;
        }

        return true;
    }

    private void ApplyRecoveryEmailState(AccountResponse response)
    {
        RecoveryEmail = response.recoveryEmail ?? "";
        RecoveryEmailVerified = response.recoveryEmailVerified;
        PendingRecoveryEmail = response.pendingRecoveryEmail ?? "";
    }

    private void RemoveRequirement(string requirementKey)
    {
        outstandingRequirements.RemoveAll(requirement =>
            requirement == null || requirement.requirementKey == requirementKey);
    }

    /// <summary>
    /// POSTs the body as JSON (or no body when null) and returns the parsed reply only when it
    /// reports success; otherwise returns null with LastError set. A signed-in call is refused if
    /// the UGS player changed while it was in flight, so a reply is never applied to another
    /// session.
    /// </summary>
    private async Task<AccountResponse> SendRequest(string url, object requestBody, bool signedIn)
    {
        var authentication = ScriptMGR.Instance.authenticationMGR;
        var playerID = authentication.PlayerId;

        try
        {
            using var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);

            if (requestBody != null)
            {
                request.uploadHandler = new UploadHandlerRaw(
                    Encoding.UTF8.GetBytes(JsonUtility.ToJson(requestBody))
                );
                request.SetRequestHeader("Content-Type", "application/json");
            }

            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = requestTimeoutSeconds;

            if (signedIn)
            {
                request.SetRequestHeader("Authorization", $"Bearer {authentication.AccessToken}");
            }

            var operation = request.SendWebRequest();

            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (signedIn && (!authentication.IsSignedIn || authentication.PlayerId != playerID))
            {
                LastError = "The login session changed during the account request.";
                Debug.LogWarning(LastError);
                return null;
            }

            AccountResponse response = null;

            // Parsed before the result check so an error body can supply the failure message.
            if (!string.IsNullOrWhiteSpace(request.downloadHandler.text))
            {
                response = JsonUtility.FromJson<AccountResponse>(request.downloadHandler.text);
            }

            if (request.result != UnityWebRequest.Result.Success || response == null || !response.success)
            {
                LastError = string.IsNullOrWhiteSpace(response?.error)
                    ? $"Account request failed: HTTP {request.responseCode}"
                    : response.error;
                Debug.LogWarning($"AccountMGR: {LastError}");
                return null;
            }

            return response;
        }
        catch (Exception error)
        {
            LastError = "Unable to reach the First Strike account service.";
            Debug.LogWarning($"AccountMGR: {LastError} {error.Message}");
            return null;
        }
    }
}
