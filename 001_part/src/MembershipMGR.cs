/*
 * Fetches the signed-in player's membership tier, Vanguard status, display permission and table
 * row allowance over authenticated HTTP, validates the reply and keeps it as current state,
 * falling back to a fail-closed state when cleared. RefreshMembership is the only method that
 * loads this state. PollForMembershipChange calls it repeatedly until the stored reply differs
 * from a baseline, and SetSignatureCard posts a Vanguard signature choice. Two counters let
 * ClearMembership invalidate work still in flight: one stops polls, the other discards a refresh
 * reply that lands after a clear. VanguardDataChanged reports changes to Vanguard or signature
 * data.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class MembershipMGR : MonoBehaviour
{
    /// <summary>
    /// Status reply as read by JsonUtility; tier and Vanguard status arrive as strings and are
    /// parsed into enums only after the request succeeds.
    /// </summary>
    [Serializable]
    private class MembershipStatusResponse
    {
        public bool success;
        public string membershipTier;
        public string vanguardStatus;
        public bool canCreateCustomDisplays;
        public int maxTableRows;
        public string error;
        /// <summary>
        /// When this is false for a Vanguard player, the stored signature values are kept as they
        /// were.
        /// </summary>
        public bool signatureIncluded;
        public string signatureOracleId;
        public string signatureCatalogId;
    }

    [Serializable]
    private class SignatureAssignmentRequest
    {
        public string catalogId;
    }

    [Serializable]
    private class SignatureAssignmentResponse
    {
        public bool success;
        public string signatureOracleId;
        public string signatureCatalogId;
        public string error;
    }

    private const string membershipStatusUrl =
        "https://firststrike.example/api/getMembershipStatus.php";

    private const string signatureAssignmentUrl =
        "https://firststrike.example/api/setVanguardSignature.php";

    /// <summary>
    /// Row limit used whenever membership is unknown or cleared, so an unverified state gets this
    /// smaller allowance instead of up to MaximumQueryResults.
    /// </summary>
    public const int FailClosedMaximumQueryResults = 20;
    /// <summary>
    /// Upper bound applied to any allowance the backend reports; a reported 250 rows becomes 100.
    /// </summary>
    public const int MaximumQueryResults = 100;
    /// <summary>
    /// The last reply that passed every validation; polling uses it both as the baseline and as the
    /// value to compare against.
    /// </summary>
    private MembershipStatusResponse lastVerifiedResponse;
    /// <summary>
    /// With 20 attempts and a 3000 ms pause between them (19 pauses), a poll waits about 57 seconds
    /// plus request time before giving up.
    /// </summary>
    private const int membershipPollIntervalMilliseconds = 3000;
    private const int membershipPollMaximumAttempts = 20;
    /// <summary>
    /// Bumped by each new poll and by ClearMembership; a running poll that sees a different value
    /// stops, so only the latest poll keeps going.
    /// </summary>
    private int membershipPollVersion;
    /// <summary>
    /// Bumped only by ClearMembership, so a refresh can tell that its reply arrived after the state
    /// it was loading for was reset.
    /// </summary>
    private int membershipClearVersion;
    public bool IsSignatureAssignmentPending { get; private set; }
    public string SignatureOracleID { get; private set; }
    public string SignatureCatalogID { get; private set; }
    /// <summary>
    /// True once the backend has reported signature fields for the current Vanguard status, even
    /// when both IDs came back empty.
    /// </summary>
    public bool SignatureLookupComplete { get; private set; }

    /// <summary>
    /// False before the first successful load, even though CurrentVanguardStatus already holds its
    /// default value.
    /// </summary>
    public bool IsVanguard => IsLoaded && CurrentVanguardStatus != VanguardStatus.None;
    public event Action VanguardDataChanged;
    public bool CanCreateCustomDisplays { get; private set; }
    public MembershipTier CurrentMembershipTier { get; private set; }
    public VanguardStatus CurrentVanguardStatus { get; private set; }
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Compares only the entitlement fields; success, error and the signature fields are ignored,
    /// and a null on either side counts as a mismatch.
    /// </summary>
    private bool MembershipStatusMatches(
        MembershipStatusResponse first,
        MembershipStatusResponse second
    )
    {
        return first != null
            && second != null
            && first.membershipTier == second.membershipTier
            && first.vanguardStatus == second.vanguardStatus
            && first.canCreateCustomDisplays == second.canCreateCustomDisplays
            && first.maxTableRows == second.maxTableRows;
    }

    /// <summary>
    /// Requires a loaded account and a signed-in player with a token. On any failure it returns
    /// false with LastError set and leaves the previous state untouched; state changes only after
    /// every field of the reply has been validated.
    /// </summary>
    public async Task<bool> RefreshMembership()
    {
        var accountMGR = ScriptMGR.Instance.accountMGR;
        var authenticationMGR = ScriptMGR.Instance.authenticationMGR;

        if (!accountMGR.IsAccountLoaded)
        {
            LastError = "A First Strike account must be loaded.";
            return false;
        }

        if (!authenticationMGR.IsSignedIn || string.IsNullOrWhiteSpace(authenticationMGR.AccessToken))
        {
            LastError = "A signed-in UGS account is required.";
            return false;
        }

        // Signature fields are requested only while no signature oracle ID is held, so once one is
        // known, later refreshes skip them.
        var requestUrl =
            string.IsNullOrWhiteSpace(SignatureOracleID)
                ? "https://firststrike.example/api/getMembershipStatus.php?includeSignature=1"
                : membershipStatusUrl;

        using var request = new UnityWebRequest(requestUrl, UnityWebRequest.kHttpVerbPOST);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Authorization", $"Bearer {authenticationMGR.AccessToken}");
        // Captured before sending so the comparison after the await can detect a ClearMembership
        // that ran in the meantime.
        var clearVersion = membershipClearVersion;

        var operation = request.SendWebRequest();

        // Yields between checks instead of blocking the thread until the request finishes.
        while (!operation.isDone)
        {
            await Task.Yield();
        }

        // A reply that arrives after membership was cleared belongs to the previous session.
        if (clearVersion != membershipClearVersion)
        {
            LastError = "Membership was cleared while the request was in progress.";
            return false;
        }

        MembershipStatusResponse response = null;

        // The body is parsed before the HTTP result is checked, so an error message sent with a
        // failing status can still be reported.
        if (!string.IsNullOrWhiteSpace(request.downloadHandler.text))
        {
            try
            {
                response = JsonUtility.FromJson<MembershipStatusResponse>(
                    request.downloadHandler.text
                );
            }
            catch (ArgumentException error)
            {
                // JsonUtility throws ArgumentException on malformed JSON; the raw body goes into
                // LastError and is logged.
                LastError =
                    $"Membership status returned invalid JSON: {request.downloadHandler.text}";
                Debug.LogWarning(LastError);
                Debug.LogWarning(error.Message);
                return false;
            }
        }

        if (request.result != UnityWebRequest.Result.Success)
        {
            // Prefers the backend's own error text and falls back to the status code, for example
            // "HTTP 401".
            LastError = response?.error ?? $"Membership status request failed: HTTP {request.responseCode}";
            Debug.LogWarning(LastError);
            return false;
        }

        if (response == null || !response.success)
        {
            LastError = response?.error ?? "Backend returned an invalid membership response.";
            Debug.LogWarning(LastError);
            return false;
        }

        // Enum.TryParse is case-sensitive here and also accepts numeric strings, so IsDefined is
        // still needed: a tier of "7" parses but is rejected unless 7 is a defined MembershipTier
        // value.
        if (
            !Enum.TryParse(response.membershipTier, false, out MembershipTier membershipTier)
            || !Enum.IsDefined(typeof(MembershipTier), membershipTier)
        )
        {
            LastError = "Backend returned an invalid membership tier.";
            Debug.LogWarning(LastError);
            return false;
        }

        if (
            !Enum.TryParse(response.vanguardStatus, false, out VanguardStatus vanguardStatus)
            || !Enum.IsDefined(typeof(VanguardStatus), vanguardStatus)
        )
        {
            LastError = "Backend returned an invalid Vanguard status.";
            Debug.LogWarning(LastError);
            return false;
        }

        // Zero or negative allowances are rejected outright instead of being clamped up to 1.
        if (response.maxTableRows <= 0)
        {
            LastError = "Backend returned an invalid table row allowance.";
            Debug.LogWarning(LastError);
            return false;
        }

        // Snapshots the old values before assignment so the transitions and the change event can
        // be worked out afterwards.
        var wasLoaded = IsLoaded;
        var previousVanguardStatus = CurrentVanguardStatus;
        var previousSignatureOracleID = SignatureOracleID;
        var previousSignatureCatalogID = SignatureCatalogID;
        var previousSignatureLookupComplete = SignatureLookupComplete;
        // Counts only on a refresh that follows an earlier load, so the first load of a player who
        // is already Gold or Vanguard raises no badge notice.
        var becameGold = wasLoaded
            && CurrentMembershipTier != MembershipTier.Gold
            && membershipTier == MembershipTier.Gold;
        var becameVanguard = wasLoaded
            && CurrentVanguardStatus == VanguardStatus.None
            && vanguardStatus != VanguardStatus.None;

        CurrentMembershipTier = membershipTier;
        CurrentVanguardStatus = vanguardStatus;
        CanCreateCustomDisplays = response.canCreateCustomDisplays;
        // Clamped to 1 through 100; 250 becomes 100, while values already in range pass through
        // unchanged.
        MaxQueryResults = Mathf.Clamp(
            response.maxTableRows,
            1,
            MaximumQueryResults
        );
        IsLoaded = true;
        lastVerifiedResponse = response;

        // Losing Vanguard status drops any signature. A Vanguard reply without signature fields
        // keeps the previous values, and blank IDs are stored as null.
        if (vanguardStatus == VanguardStatus.None)
        {
            SignatureOracleID = null;
            SignatureCatalogID = null;
            SignatureLookupComplete = false;
        }
        else if (response.signatureIncluded)
        {
            SignatureOracleID = string.IsNullOrWhiteSpace(response.signatureOracleId)
                ? null
                : response.signatureOracleId;
            SignatureCatalogID = string.IsNullOrWhiteSpace(response.signatureCatalogId)
                ? null
                : response.signatureCatalogId;
            SignatureLookupComplete = true;
        }

        Debug.Log(
            $"Membership loaded. Tier: {CurrentMembershipTier}, Vanguard: {CurrentVanguardStatus}, Custom Displays: {CanCreateCustomDisplays}, Max Query Results: {MaxQueryResults}"
        );

        if (becameGold || becameVanguard)
        {
            // Vanguard takes priority when both transitions happen in the same refresh.
            var badgeDesign = becameVanguard
                ? BadgeDesign.Vanguard
                : BadgeDesign.Gold;

            ScriptMGR.Instance.userSettingsMGR.SetNewBadgeNotice(badgeDesign);
        }

        // Listeners hear about the first load and about any change in Vanguard status, lookup
        // state or signature IDs; the IDs are compared ignoring case.
        if (
            !wasLoaded
            || previousVanguardStatus != CurrentVanguardStatus
            || previousSignatureLookupComplete != SignatureLookupComplete
            || !string.Equals(previousSignatureOracleID, SignatureOracleID, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(previousSignatureCatalogID, SignatureCatalogID, StringComparison.OrdinalIgnoreCase)
        )
        {
            VanguardDataChanged?.Invoke();
        }

        return true;
    }

    /// <summary>
    /// Resets to the fail-closed state: Free tier, no Vanguard, no custom displays and 20 rows.
    /// Bumping both counters stops any running poll and makes any refresh in flight discard its
    /// reply. The event fires only when there was loaded or signature data to drop.
    /// </summary>
    public void ClearMembership()
    {
        var wasLoaded = IsLoaded;
        var hadSignatureData = CurrentVanguardStatus != VanguardStatus.None
            || SignatureLookupComplete;

        membershipPollVersion++;
        membershipClearVersion++;
        lastVerifiedResponse = null;
        CurrentMembershipTier = MembershipTier.Free;
        CurrentVanguardStatus = VanguardStatus.None;
        CanCreateCustomDisplays = false;
        MaxQueryResults = FailClosedMaximumQueryResults;
        IsLoaded = false;
        LastError = "";
        SignatureOracleID = null;
        SignatureCatalogID = null;
        SignatureLookupComplete = false;

        if (wasLoaded || hadSignatureData)
        {
            VanguardDataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns 20 when membership is not loaded; otherwise it returns MaxQueryResults clamped to 1
    /// through 100.
    /// </summary>
    public int ResolveMaximumQueryResults()
    {
        if (!IsLoaded)
        {
            return FailClosedMaximumQueryResults;
        }

        return Mathf.Clamp(MaxQueryResults, 1, MaximumQueryResults);
    }

    /// <summary>
    /// Needs a loaded baseline. Each attempt refreshes and compares the new verified reply with the
    /// baseline, returning true on the first difference. It returns false when the session changes,
    /// a newer poll or a clear starts, or every attempt passes without a change; a failed refresh
    /// counts as an unchanged attempt.
    /// </summary>
    public async Task<bool> PollForMembershipChange()
    {
        // Incremented before the baseline check, so even a poll that exits at once stops any older
        // poll.
        var pollVersion = ++membershipPollVersion;

        if (!IsLoaded || lastVerifiedResponse == null)
        {
            Debug.LogWarning("Membership polling requires a loaded baseline.");
            return false;
        }

        var baseline = lastVerifiedResponse;
        var accountMGR = ScriptMGR.Instance.accountMGR;
        var authenticationMGR = ScriptMGR.Instance.authenticationMGR;

        if (!accountMGR.IsAccountLoaded || !authenticationMGR.IsSignedIn ||
            string.IsNullOrWhiteSpace(authenticationMGR.AccessToken))
        {
            return false;
        }

        var startingAccessToken = authenticationMGR.AccessToken;

        for (var attempt = 1; attempt <= membershipPollMaximumAttempts; attempt++)
        {
            // Checked both before and after each refresh, because a sign-out, an account unload, a
            // new token or a newer poll can happen during either await.
            if (
                pollVersion != membershipPollVersion
                || !accountMGR.IsAccountLoaded
                || !authenticationMGR.IsSignedIn
                || authenticationMGR.AccessToken != startingAccessToken
            )
            {
                return false;
            }

            var refreshSucceeded = await RefreshMembership();

            if (
                pollVersion != membershipPollVersion
                || !accountMGR.IsAccountLoaded
                || !authenticationMGR.IsSignedIn
                || authenticationMGR.AccessToken != startingAccessToken
            )
            {
                return false;
            }

            // A failed refresh leaves lastVerifiedResponse unchanged, so only a successful refresh
            // can show a difference.
            if (refreshSucceeded && !MembershipStatusMatches(baseline, lastVerifiedResponse))
            {
                Debug.Log($"Membership changed on polling attempt {attempt}.");
                return true;
            }

            if (attempt < membershipPollMaximumAttempts)
            {
                await Task.Delay(membershipPollIntervalMilliseconds);
            }
        }

        Debug.Log("Membership polling completed without detecting a change.");
        return false;
    }

    /// <summary>
    /// Posts the chosen card's CatalogID and, once confirmed, stores the returned oracle and
    /// catalog IDs. Only one assignment runs at a time, and on failure it returns false with
    /// LastSignatureError set and the stored signature unchanged.
    /// </summary>
    public async Task<bool> SetSignatureCard(string catalogID)
    {
        LastSignatureError = "";

        if (IsSignatureAssignmentPending)
        {
            LastSignatureError = "A signature assignment is already in progress.";
            return false;
        }

        // Requires a completed lookup, so the signature is never changed before the current one is
        // known.
        if (!IsVanguard || !SignatureLookupComplete)
        {
            LastSignatureError = "Vanguard signature information is not available.";
            return false;
        }

        if (!Guid.TryParse(catalogID, out var parsedCatalogID))
        {
            LastSignatureError = "The selected card has an invalid CatalogID.";
            return false;
        }

        // Rewritten in the Guid's standard lowercase hyphenated form, so an uppercase or braced
        // GUID is sent in one consistent format.
        catalogID = parsedCatalogID.ToString();
        var authentication = ScriptMGR.Instance.authenticationMGR;
        var account = ScriptMGR.Instance.accountMGR;

        if (
            !account.IsAccountLoaded
            || !authentication.IsSignedIn
            || string.IsNullOrWhiteSpace(authentication.AccessToken)
        )
        {
            LastSignatureError = "A signed-in First Strike account is required.";
            return false;
        }

        // Captured so that, after the request, the code can tell whether the session changed while
        // the request was in flight.
        var accessToken = authentication.AccessToken;
        IsSignatureAssignmentPending = true;

        try
        {
            var requestBody = new SignatureAssignmentRequest { catalogId = catalogID };
            var requestJson = JsonUtility.ToJson(requestBody);

            using var request = new UnityWebRequest(
                signatureAssignmentUrl,
                UnityWebRequest.kHttpVerbPOST
            );
            request.uploadHandler = new UploadHandlerRaw(
                Encoding.UTF8.GetBytes(requestJson)
            );
            request.downloadHandler = new DownloadHandlerBuffer();
            // Timeout in seconds; if it expires the request fails and is reported with its
            // response code.
            request.timeout = 15;
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", $"Bearer {accessToken}");

            var operation = request.SendWebRequest();

            while (!operation.isDone)
            {
                await Task.Yield();
            }

            // A reply that belongs to a different session is discarded so it cannot set the new
            // session's signature.
            if (
                !account.IsAccountLoaded
                || !authentication.IsSignedIn
                || authentication.AccessToken != accessToken
            )
            {
                LastSignatureError = "The login session changed during signature assignment.";
                return false;
            }

            SignatureAssignmentResponse response = null;

            if (!string.IsNullOrWhiteSpace(request.downloadHandler.text))
            {
                response = JsonUtility.FromJson<SignatureAssignmentResponse>(
                    request.downloadHandler.text
                );
            }

            if (
                request.result != UnityWebRequest.Result.Success
                || response == null
                || !response.success
            )
            {
                LastSignatureError = string.IsNullOrWhiteSpace(response?.error)
                    ? $"Signature assignment failed: HTTP {request.responseCode}"
                    : response.error;
                Debug.LogWarning(LastSignatureError);
                return false;
            }

            // The confirmation must contain two valid GUIDs and echo the requested CatalogID;
            // comparing Guid values ignores any difference in formatting.
            if (
                !Guid.TryParse(response.signatureOracleId, out var oracleID)
                || !Guid.TryParse(response.signatureCatalogId, out var returnedCatalogID)
                || returnedCatalogID != parsedCatalogID
            )
            {
                LastSignatureError = "The server returned an invalid signature confirmation.";
                return false;
            }

            SignatureOracleID = oracleID.ToString();
            SignatureCatalogID = returnedCatalogID.ToString();
            SignatureLookupComplete = true;
        }
        catch (Exception error)
        {
            // Catches anything thrown while building, sending or parsing, including malformed JSON
            // from JsonUtility.
            LastSignatureError = "Unable to complete the signature assignment.";
            Debug.LogWarning($"MembershipMGR: {LastSignatureError} {error.Message}");
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early returns inside the try, so the pending
            // flag is always cleared.
            IsSignatureAssignmentPending = false;
        }

        // Runs only after success and outside the try, so an exception from the cache clear or a
        // listener is not reported as a failed assignment.
        ScriptMGR.Instance.cardCommunityMGR?.ClearCache();
        VanguardDataChanged?.Invoke();
        return true;
    }

    public string LastSignatureError { get; private set; } = "";
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Starts at the fail-closed 20 until a refresh succeeds.
    /// </summary>
    public int MaxQueryResults { get; private set; } = FailClosedMaximumQueryResults;
}
