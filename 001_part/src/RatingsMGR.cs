/*
 * Records a signed-in user's 1–5 card ratings in three categories, loads them back into rating
 * bars, and pushes queued ratings to a remote service. Mechanics and Favorite ratings are keyed by
 * the card source's OracleID, while Design ratings are keyed by the catalog ID that the catalog
 * manager returns as the card's default printing. Each Record method writes to the local user
 * database first, then updates the bar, raises CommunityRatingChanged and calls StartPendingSync,
 * whose coroutine submits pending records one at a time and acknowledges each only after the
 * server echoes its operation ID. GetCommunityRatings fetches averages that ApplyCommunityRatings
 * then puts on the bars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public class RatingsMGR : MonoBehaviour
{
    private const string CommunityRatingsUrl = "https://firststrike.example/api/getCommunityRatings.php";
    private const string SubmitRatingUrl = "https://firststrike.example/api/submitRating.php";

    /// <summary>
    /// Set while the sync coroutine runs, so repeated StartPendingSync calls do not start a second
    /// loop over the same pending queue.
    /// </summary>
    private bool syncInProgress;

    /// <summary>
    /// Carries the rating type and the ID the rating is keyed by: the OracleID for Mechanics and
    /// Favorite, the default printing's catalog ID for Design. It is raised after a successful
    /// local write and again after the server acknowledges the record.
    /// </summary>
    public event Action<RatingType, string> CommunityRatingChanged;

    /// <summary>
    /// Binds the bar to the card even when the card is null, then sets the stored Mechanics rating
    /// only if the account is loaded and a value exists; with no stored value SetUserRating is not
    /// called.
    /// </summary>
    public void LoadMechanicsRating(CardVersion cardVersion, RatingsBar ratingsBar)
    {
        if (ratingsBar == null)
        {
            return;
        }

        ratingsBar.BindCard(cardVersion);

        if (cardVersion == null || cardVersion.CardSource == null)
        {
            return;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            return;
        }

        // One lookup returns both Mechanics and Favorite; the Favorite output is discarded here.
        if (!ScriptMGR.Instance.userDatabaseMGR.TryGetOracleRatings(
                account.FirstStrikeUserID,
                cardVersion.CardSource.OracleID,
                out int? mechanics,
                out int? _))
        {
            Debug.LogWarning("RatingsMGR: Unable to load Mechanics rating: " + ScriptMGR.Instance.userDatabaseMGR.LastError);
            return;
        }

        if (mechanics.HasValue)
        {
            ratingsBar.SetUserRating(mechanics.Value);
        }
    }

    /// <summary>
    /// Returns false without touching the bar for a missing card or bar, a rating outside 1..5, an
    /// unloaded account or a failed database write; for example, a rating of 0 or 6 is rejected
    /// before any lookup.
    /// </summary>
    public bool RecordMechanicsRating(CardVersion cardVersion, RatingsBar ratingsBar, int rating)
    {
        if (cardVersion == null || cardVersion.CardSource == null || ratingsBar == null || rating < 1 || rating > 5)
        {
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            Debug.LogWarning("RatingsMGR: Cannot record Mechanics rating without a loaded First Strike account.");
            return false;
        }

        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        if (!database.TryRecordMechanicsRating(
                account.FirstStrikeUserID,
                cardVersion.CardSource.OracleID,
                rating))
        {
            Debug.LogWarning("RatingsMGR: Unable to record Mechanics rating: " + database.LastError);
            return false;
        }

        // The bar, the listeners and the sync follow only a successful local write, so a failed
        // write changes nothing outside the database call.
        ratingsBar.SetUserRating(rating);
        CommunityRatingChanged?.Invoke(RatingType.Mechanics, cardVersion.CardSource.OracleID);
        StartPendingSync();
        return true;
    }

    /// <summary>
    /// Same flow as RecordMechanicsRating, storing the Favorite category under the same OracleID
    /// key.
    /// </summary>
    public bool RecordFavoriteRating(CardVersion cardVersion, RatingsBar ratingsBar, int rating)
    {
        if (cardVersion == null || cardVersion.CardSource == null || ratingsBar == null || rating < 1 || rating > 5)
        {
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            Debug.LogWarning("RatingsMGR: Cannot record Favorite rating without a loaded First Strike account.");
            return false;
        }

        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        if (!database.TryRecordFavoriteRating(
                account.FirstStrikeUserID,
                cardVersion.CardSource.OracleID,
                rating))
        {
            Debug.LogWarning("RatingsMGR: Unable to record Favorite rating: " + database.LastError);
            return false;
        }

        ratingsBar.SetUserRating(rating);
        CommunityRatingChanged?.Invoke(RatingType.Favorite, cardVersion.CardSource.OracleID);
        StartPendingSync();
        return true;
    }

    /// <summary>
    /// Mirrors LoadMechanicsRating but keeps the Favorite output of the shared lookup.
    /// </summary>
    public void LoadFavoriteRating(CardVersion cardVersion, RatingsBar ratingsBar)
    {
        if (ratingsBar == null)
        {
            return;
        }

        ratingsBar.BindCard(cardVersion);

        if (cardVersion == null || cardVersion.CardSource == null)
        {
            return;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            return;
        }

        if (!ScriptMGR.Instance.userDatabaseMGR.TryGetOracleRatings(
                account.FirstStrikeUserID,
                cardVersion.CardSource.OracleID,
                out int? _,
                out int? favorite))
        {
            Debug.LogWarning("RatingsMGR: Unable to load Favorite rating: " + ScriptMGR.Instance.userDatabaseMGR.LastError);
            return;
        }

        if (favorite.HasValue)
        {
            ratingsBar.SetUserRating(favorite.Value);
        }
    }

    /// <summary>
    /// Design is stored per printing rather than per OracleID: the card's CatalogID is mapped to a
    /// default printing ID, so card versions that map to the same ID share one Design rating. If
    /// the mapping fails, the method returns false before writing anything.
    /// </summary>
    public bool RecordDesignRating(CardVersion cardVersion, RatingsBar ratingsBar, int rating)
    {
        if (cardVersion == null || cardVersion.CardSource == null || ratingsBar == null || rating < 1 || rating > 5)
        {
            return false;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            Debug.LogWarning("RatingsMGR: Cannot record Design rating without a loaded First Strike account.");
            return false;
        }

        if (!ScriptMGR.Instance.cardCatalogMGR.TryGetDefaultPrintingCatalogID(
                cardVersion.CatalogID,
                out string printingCatalogID))
        {
            Debug.LogWarning("RatingsMGR: Unable to resolve the default printing for Design rating.");
            return false;
        }

        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        if (!database.TryRecordDesignRating(
                account.FirstStrikeUserID,
                cardVersion.CardSource.OracleID,
                printingCatalogID,
                rating))
        {
            Debug.LogWarning("RatingsMGR: Unable to record Design rating: " + database.LastError);
            return false;
        }

        ratingsBar.SetUserRating(rating);
        // For Design the event carries the printing catalog ID, not the OracleID, so listeners
        // must compare against that ID.
        CommunityRatingChanged?.Invoke(RatingType.Design, printingCatalogID);
        StartPendingSync();
        return true;
    }

    /// <summary>
    /// Resolves the printing before checking the account, so a failed mapping logs a warning even
    /// when no account is loaded.
    /// </summary>
    public void LoadDesignRating(CardVersion cardVersion, RatingsBar ratingsBar)
    {
        if (ratingsBar == null)
        {
            return;
        }

        ratingsBar.BindCard(cardVersion);

        if (cardVersion == null || cardVersion.CardSource == null)
        {
            return;
        }

        if (!ScriptMGR.Instance.cardCatalogMGR.TryGetDefaultPrintingCatalogID(
                cardVersion.CatalogID,
                out string printingCatalogID))
        {
            Debug.LogWarning("RatingsMGR: Unable to resolve default printing for Design rating.");
            return;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            return;
        }

        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        if (!database.TryGetDesignRating(
                account.FirstStrikeUserID,
                printingCatalogID,
                out int? design))
        {
            Debug.LogWarning("RatingsMGR: Unable to load Design rating: " + database.LastError);
            return;
        }

        if (design.HasValue)
        {
            ratingsBar.SetUserRating(design.Value);
        }
    }

    /// <summary>
    /// Does nothing while a sync is running, while this component is inactive (Unity cannot start a
    /// coroutine on an inactive object), or without a loaded account and a signed-in session with a
    /// non-blank access token.
    /// </summary>
    public void StartPendingSync()
    {
        if (syncInProgress || !isActiveAndEnabled)
        {
            return;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        AuthenticationMGR authentication = ScriptMGR.Instance.authenticationMGR;
        if (account == null || !account.IsAccountLoaded ||
            authentication == null || !authentication.IsSignedIn ||
            string.IsNullOrWhiteSpace(authentication.AccessToken))
        {
            return;
        }

        StartCoroutine(SyncPendingRatings(account.FirstStrikeUserID));
    }

    /// <summary>
    /// Submits pending records one per request, in the order the database returns them. It stops at
    /// the first failure and leaves that record unacknowledged.
    /// </summary>
    private IEnumerator SyncPendingRatings(string firstStrikeUserID)
    {
        // Set before the first yield, so any StartPendingSync call made while this runs returns
        // early.
        syncInProgress = true;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;

        while (true)
        {
            AccountMGR account = ScriptMGR.Instance.accountMGR;
            AuthenticationMGR authentication = ScriptMGR.Instance.authenticationMGR;
            // Checked again on each pass because the user may sign out or switch accounts between
            // requests; comparing against the captured ID keeps one account's queue from being
            // sent with another session.
            if (account == null || !account.IsAccountLoaded ||
                account.FirstStrikeUserID != firstStrikeUserID ||
                authentication == null || !authentication.IsSignedIn ||
                string.IsNullOrWhiteSpace(authentication.AccessToken))
            {
                break;
            }

            if (!database.TryGetNextPendingRating(firstStrikeUserID, out RatingSyncRecord pending))
            {
                Debug.LogWarning("RatingsMGR: " + database.LastError);
                break;
            }

            // A successful lookup that returns no record means nothing is pending, and the loop
            // ends normally.
            if (pending == null)
            {
                break;
            }

            // The OperationID travels with the submission so that the response can be matched to
            // this exact record.
            var submission = new RatingSubmission
            {
                ratingType = pending.RatingType,
                targetID = pending.TargetID,
                rating = pending.DesiredRating,
                operationID = pending.OperationID
            };
            string json = JsonUtility.ToJson(submission);

            using (var request = new UnityWebRequest(SubmitRatingUrl, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", "Bearer " + authentication.AccessToken);

                // Suspends the coroutine until the request completes, which can be several frames
                // later.
                yield return request.SendWebRequest();

                // An empty body leaves response null, and the check below treats that as a
                // failure; malformed JSON is logged and also leaves it null.
                RatingSubmissionResponse response = null;
                if (!string.IsNullOrWhiteSpace(request.downloadHandler.text))
                {
                    try
                    {
                        response = JsonUtility.FromJson<RatingSubmissionResponse>(request.downloadHandler.text);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogWarning("RatingsMGR: Invalid rating response: " + exception.Message);
                    }
                }

                // Read again after the wait: if the account changed or unloaded while the request
                // was in flight, the result is not acknowledged.
                account = ScriptMGR.Instance.accountMGR;
                if (account == null || !account.IsAccountLoaded || account.FirstStrikeUserID != firstStrikeUserID)
                {
                    break;
                }

                // Every condition must hold before acknowledging: transport success, HTTP 200, a
                // parsed body with success and processed both true, and an operationID equal to
                // the pending one ignoring case. For example, a 200 reply with processed false
                // still stops the loop.
                if (request.result != UnityWebRequest.Result.Success ||
                    request.responseCode != 200 ||
                    response == null || !response.success ||
                    !response.processed ||
                    !string.Equals(response.operationID, pending.OperationID, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogWarning("RatingsMGR: Rating synchronization failed. HTTP " +
                                     request.responseCode + " - " + (response != null ? response.error : request.error));
                    break;
                }

                // The loop goes on to the next record only after the database accepts the
                // acknowledgement.
                if (!database.TryAcknowledgeRating(pending))
                {
                    Debug.LogWarning("RatingsMGR: " + database.LastError);
                    break;
                }

                Debug.Log("RatingsMGR: Acknowledged " + pending.RatingType + " rating operation " + pending.OperationID);
                // The stored type is a string; a value that does not parse as RatingType is still
                // acknowledged but raises no event.
                if (Enum.TryParse(pending.RatingType, out RatingType successfulRatingType))
                {
                    CommunityRatingChanged?.Invoke(successfulRatingType, pending.TargetID);
                }
            }
        }

        // Every break leads here, so the flag clears after both normal completion and failures.
        syncInProgress = false;
    }

    /// <summary>
    /// Returns null instead of throwing on each checked failure: missing card or session,
    /// unresolved printing, transport or HTTP error, an unparsable or unsuccessful body, or
    /// averages out of range.
    /// </summary>
    public async Task<CommunityRatingsResponse> GetCommunityRatings(CardVersion cardVersion)
    {
        if (cardVersion == null || cardVersion.CardSource == null)
        {
            return null;
        }

        AuthenticationMGR authentication = ScriptMGR.Instance.authenticationMGR;
        if (authentication == null || !authentication.IsSignedIn || string.IsNullOrWhiteSpace(authentication.AccessToken))
        {
            return null;
        }

        if (!ScriptMGR.Instance.cardCatalogMGR.TryGetDefaultPrintingCatalogID(
                cardVersion.CatalogID,
                out string printingCatalogID))
        {
            Debug.LogWarning("RatingsMGR: Unable to resolve default printing for community ratings.");
            return null;
        }

        // The request carries both keys that ratings are recorded under: the OracleID and the
        // default printing's catalog ID.
        var requestBody = new CommunityRatingsRequest
        {
            oracleID = cardVersion.CardSource.OracleID,
            catalogID = printingCatalogID
        };
        string json = JsonUtility.ToJson(requestBody);

        // The using declaration disposes the request when the method returns, including the early
        // null returns below.
        using var request = new UnityWebRequest(CommunityRatingsUrl, UnityWebRequest.kHttpVerbPOST);
        request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Authorization", "Bearer " + authentication.AccessToken);

        UnityWebRequestAsyncOperation operation = request.SendWebRequest();

        // Polls isDone and yields between checks, so the caller is not blocked while Unity
        // completes the request.
        while (!operation.isDone)
        {
            await Task.Yield();
        }

        CommunityRatingsResponse response = null;
        if (!string.IsNullOrWhiteSpace(request.downloadHandler.text))
        {
            try
            {
                response = JsonUtility.FromJson<CommunityRatingsResponse>(request.downloadHandler.text);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("RatingsMGR: Invalid community ratings response: " + exception.Message);
                return null;
            }
        }

        if (request.result != UnityWebRequest.Result.Success ||
            request.responseCode != 200 ||
            response == null || !response.success)
        {
            Debug.LogWarning("RatingsMGR: Community ratings retrieval failed. HTTP " +
                             request.responseCode + " - " + (response != null ? response.error : request.error));
            return null;
        }

        // Each average must be finite and within 0..5. A value of zero passes here, including a
        // field missing from the JSON, which stays 0; ApplyCommunityRatings then skips that bar.
        if (float.IsNaN(response.mechanics) || float.IsInfinity(response.mechanics) ||
            response.mechanics < 0f || response.mechanics > 5f ||
            float.IsNaN(response.favorite) || float.IsInfinity(response.favorite) ||
            response.favorite < 0f || response.favorite > 5f ||
            float.IsNaN(response.design) || float.IsInfinity(response.design) ||
            response.design < 0f || response.design > 5f)
        {
            Debug.LogWarning("RatingsMGR: Community ratings response contains invalid averages.");
            return null;
        }

        return response;
    }

    /// <summary>
    /// Writes the averages onto the non-null bars, but only for categories whose average is above
    /// zero and only when the always-show setting is on or the user has rated that category. For
    /// example, a mechanics average of 3.5 with no personal Mechanics rating and always-show off
    /// leaves mechanicsBar unchanged.
    /// </summary>
    public void ApplyCommunityRatings(CardVersion cardVersion,
        CommunityRatingsResponse response,
        RatingsBar designBar,
        RatingsBar favoriteBar,
        RatingsBar mechanicsBar)
    {
        if (cardVersion == null || cardVersion.CardSource == null || response == null || !response.success)
        {
            return;
        }

        AccountMGR account = ScriptMGR.Instance.accountMGR;
        if (account == null || !account.IsAccountLoaded)
        {
            return;
        }

        bool alwaysShow = ScriptMGR.Instance.userSettingsMGR.GetCommunityRatingsAlwaysShow();
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        // A failed lookup here or in the Design lookup below returns before any bar is updated.
        if (!database.TryGetOracleRatings(account.FirstStrikeUserID, cardVersion.CardSource.OracleID,
                out int? userMechanics, out int? userFavorite))
        {
            Debug.LogWarning("RatingsMGR: " + database.LastError);
            return;
        }

        // The personal Design rating is read through the default printing ID, the same key that
        // RecordDesignRating writes.
        if (!ScriptMGR.Instance.cardCatalogMGR.TryGetDefaultPrintingCatalogID(cardVersion.CatalogID,
                out string defaultPrintingCatalogID) ||
            !database.TryGetDesignRating(account.FirstStrikeUserID, defaultPrintingCatalogID, out int? userDesign))
        {
            Debug.LogWarning("RatingsMGR: Unable to resolve personal Design rating for community display.");
            return;
        }

        if (mechanicsBar != null && response.mechanics > 0f && (alwaysShow || userMechanics.HasValue))
        {
            mechanicsBar.SetCommunityRating(response.mechanics);
        }

        if (favoriteBar != null && response.favorite > 0f && (alwaysShow || userFavorite.HasValue))
        {
            favoriteBar.SetCommunityRating(response.favorite);
        }

        if (designBar != null && response.design > 0f && (alwaysShow || userDesign.HasValue))
        {
            designBar.SetCommunityRating(response.design);
        }
    }

    /// <summary>
    /// JsonUtility writes these field names as the JSON keys, so renaming a field changes the
    /// request body.
    /// </summary>
    [Serializable]
    private class RatingSubmission
    {
        public string ratingType;
        public string targetID;
        public int rating;
        public string operationID;
    }

    /// <summary>
    /// Parsed from the submit reply; processed and operationID let the sync loop confirm the server
    /// handled this specific operation.
    /// </summary>
    [Serializable]
    private class RatingSubmissionResponse
    {
        public bool success;
        public bool processed;
        public string operationID;
        public string error;
    }

    [Serializable]
    private class CommunityRatingsRequest
    {
        public string oracleID;
        public string catalogID;
    }

    /// <summary>
    /// Public because GetCommunityRatings returns it; its averages are checked to be within 0..5
    /// before a caller receives it.
    /// </summary>
    [Serializable]
    public class CommunityRatingsResponse
    {
        public bool success;
        public float mechanics;
        public float favorite;
        public float design;
        public string error;
    }
}
