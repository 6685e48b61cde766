/*
 * Drives first-run setup. BeginSetup loads the outstanding account requirements, then ProcessNext
 * works through them and then through local installation requirements, opening the canvas for the
 * first unmet step or the main menu once every step is met. Screens that finish a step call back
 * in, as CompleteArenaAccountsReview does, so ProcessNext runs again and checks everything from
 * the top. Installation requirements are checked and recorded as a key plus a version number.
 */
using UnityEngine;

public class SetupMGR : MonoBehaviour
{
    private const string arenaAccountsReviewed = "ArenaAccountsReviewed";
    private const int arenaAccountsReviewedVersion = 1;
    private const string dataSharingConfigured = "DataSharingConfigured";
    private const int dataSharingConfiguredVersion = 1;
    /// <summary>
    /// Set while the async load is awaited, so a second BeginSetup call during that wait returns at
    /// once instead of starting another load.
    /// </summary>
    private bool processing;

    public async void BeginSetup()
    {
        if (processing)
            return;

        processing = true;
        ScriptMGR.Instance.programMGR.BeginSetup();
        ScriptMGR.Instance.setupStateMGR.Load();

        // On a failed load the warning is logged and setup stops here. The flag is cleared so
        // BeginSetup can be called again.
        if (!await ScriptMGR.Instance.accountMGR.LoadOutstandingRequirements())
        {
            Debug.LogWarning(ScriptMGR.Instance.accountMGR.LastError);
            processing = false;
            return;
        }

        processing = false;
        ProcessNext();
    }

    public void ProcessNext()
    {
        // Returns at once unless programMGR reports setup mode, so calls made outside setup change
        // no canvas.
        if (!ScriptMGR.Instance.programMGR.SetupMode)
            return;

        // Requirements are handled in list order, and the first one that has a screen returns
        // after opening it. Unknown non-blocking keys are passed over, while an unknown blocking
        // key stops setup on the current canvas.
        foreach (AccountMGR.AccountRequirement requirement in ScriptMGR.Instance.accountMGR.OutstandingRequirements)
        {
            switch (requirement.requirementKey)
            {
                case "AccountNameChosen":
                    ScriptMGR.Instance.nameSelection.SetAccountName(ScriptMGR.Instance.accountMGR.FirstStrikeName);
                    ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.nameSelectionCanvas);
                    return;
                case "PrivacyPolicyAccepted":
                case "AlphaQualificationsSubmitted":
                    ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.alphaScreening);
                    return;
                default:
                    if (requirement.isBlocking)
                    {
                        Debug.LogWarning($"Unsupported blocking account requirement: {requirement.requirementKey}");
                        return;
                    }

                    Debug.Log($"Skipping unsupported non-blocking account requirement: {requirement.requirementKey}");
                    break;
            }
        }

        // This requirement is recorded as complete here, with no screen, once every account
        // requirement has been passed.
        if (!ScriptMGR.Instance.setupStateMGR.IsInstallationRequirementComplete(
            dataSharingConfigured,
            dataSharingConfiguredVersion))
        {
            ScriptMGR.Instance.setupStateMGR.CompleteInstallationRequirement(
                dataSharingConfigured,
                dataSharingConfiguredVersion);

            Debug.Log($"Completed installation requirement: {dataSharingConfigured} v{dataSharingConfiguredVersion}");
        }

        string userId = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;

        // Tracked per user ID, so each account signing in on this installation gets its own
        // arena-account review.
        if (!ScriptMGR.Instance.setupStateMGR.IsAccountInstallationRequirementComplete(
                userId,
                arenaAccountsReviewed,
                arenaAccountsReviewedVersion))
        {
            // A failed query is treated the same as finding no accounts.
            if (!ScriptMGR.Instance.databaseQueryMGR.TryQueryAccounts(out var arenaAccounts))
                arenaAccounts = new();

            // With nothing to review, the step completes straight away with the empty list. That
            // call re-enters ProcessNext, which then moves past this step.
            if (arenaAccounts.Count == 0)
            {
                CompleteArenaAccountsReview(arenaAccounts);
                return;
            }

            if (!ScriptMGR.Instance.userDatabaseMGR.PrepareInitialArenaAccounts(userId, arenaAccounts))
            {
                Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError);
                return;
            }

            ScriptMGR.Instance.arenaAccounts.PopulateList(arenaAccounts);
            ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.arenaAccountsCanvas);
            return;
        }

        // Reached only when every check above is satisfied.
        ScriptMGR.Instance.profileMGR.RefreshProfiles();
        ScriptMGR.Instance.programMGR.CompleteSetup();
        ScriptMGR.Instance.canvasMGR.NextCanvas(ScriptMGR.Instance.canvasMGR.mainMenuCanvas);
    }

    /// <summary>
    /// Saves initial profiles for the chosen accounts, marks the review complete for the current
    /// user, and runs ProcessNext again. On a failed save it logs, returns false and leaves the
    /// requirement open, so the next ProcessNext offers the review again.
    /// </summary>
    public bool CompleteArenaAccountsReview(System.Collections.Generic.List<AccountSummary> selectedAccounts)
    {
        string userId = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;

        if (!ScriptMGR.Instance.userDatabaseMGR.SaveInitialProfiles(
                userId,
                ScriptMGR.Instance.accountMGR.FirstStrikeName,
                selectedAccounts))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError);
            return false;
        }

        ScriptMGR.Instance.setupStateMGR.CompleteAccountInstallationRequirement(
            userId,
            arenaAccountsReviewed,
            arenaAccountsReviewedVersion);

        Debug.Log($"Completed account-installation requirement: {arenaAccountsReviewed} v{arenaAccountsReviewedVersion}");
        ProcessNext();
        return true;
    }
}
