/*
 * Shows the badge collection and a details panel for one badge at a time. RefreshBadgeEligibility
 * marks each badge earned or unearned from the account, membership and user database managers. The
 * same IsBadgeEarned rules feed InitializeNewBadgeNotice, which records the highest earned badge
 * as a notice in user settings. The set and already-set controls reflect whether the shown badge
 * is the one saved as selected in user settings.
 */
using UnityEngine;
using TMPro;

public class BadgesCanvas : MonoBehaviour
{
    [SerializeField] GameObject setBadge;
    [SerializeField] GameObject alreadySet;

    [SerializeField] GameObject detailsPanel;
    [SerializeField] TextMeshProUGUI badgeTitleDisplay;
    [SerializeField] TextMeshProUGUI badgeConditionDisplay;
    [SerializeField] TextMeshProUGUI badgeDiscriptionDisplay;

    [SerializeField] Badge[] allBadges;
    /// <summary>
    /// The badge whose details are on screen; it owns the only active arrow.
    /// </summary>
    Badge currentlyShown;

    void Start()
    {
        // Unity runs OnEnable before Start, so the first refresh happens here; OnEnable refreshes
        // only after something is already shown.
        RefreshBadgeEligibility();

        // Falls back to the first badge only if OpenWithBadge has not already picked one.
        if (currentlyShown == null && allBadges.Length > 0)
        {
            DisplayDetails(allBadges[0]);
        }
    }

    void OnEnable()
    {
        if (currentlyShown != null)
            RefreshBadgeEligibility();

        UserSettingsMGR userSettings = ScriptMGR.Instance.userSettingsMGR;
        if (userSettings == null || !userSettings.IsReady)
            return;

        bool acknowledged;
        BadgeDesign? pendingBadge;
        if (!userSettings.TryGetNewBadgeNotice(out acknowledged, out pendingBadge))
            return;

        // An acknowledged notice for a badge is cleared by setting null; an unacknowledged one is
        // left in place.
        if (!acknowledged || pendingBadge == null)
            return;

        userSettings.SetNewBadgeNotice(null);
    }

    public void OpenWithBadge(BadgeDesign type)
    {
        // Shows the first badge assigned to the given design; if none matches, nothing changes.
        for (int i = 0; i < allBadges.Length; i++)
        {
            if (allBadges[i].assignedBadge == type)
            {
                DisplayDetails(allBadges[i]);
                return;
            }
        }
    }

    public void DisplayDetails(Badge selected)
    {
        if (currentlyShown != null)
        {
            // Turns off the previous badge's arrow so that only the shown badge is marked.
            currentlyShown.SetArrow(false);
        }

        currentlyShown = selected;
        selected.SetArrow(true);

        badgeTitleDisplay.text = selected.displayedTitle;
        badgeConditionDisplay.text = selected.displayedConditions;
        badgeDiscriptionDisplay.text = selected.displayedDescription;

        RefreshSelectionControls();
    }

    public void SetBadgePressed()
    {
        // Unearned badges cannot be set, even when called directly.
        if (currentlyShown == null || !currentlyShown.IsEarned)
            return;

        // The controls are redrawn only if user settings report that the selection was stored.
        if (ScriptMGR.Instance.userSettingsMGR.SetSelectedBadgeDesign(currentlyShown.assignedBadge))
            RefreshSelectionControls();
    }

    public void RefreshBadgeEligibility()
    {
        AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
        MembershipMGR membershipMGR = ScriptMGR.Instance.membershipMGR;
        UserDatabaseMGR userDatabaseMGR = ScriptMGR.Instance.userDatabaseMGR;

        bool accountLoaded = accountMGR != null && accountMGR.IsAccountLoaded;
        // Membership counts as loaded only when the account is loaded too.
        bool membershipLoaded = accountLoaded && membershipMGR != null && membershipMGR.IsLoaded;
        int currentRatingCount = 0;
        // The count stays 0 if the database is not ready or the lookup fails, so every rating
        // badge then shows as unearned.
        if (accountLoaded && userDatabaseMGR != null && userDatabaseMGR.IsInitialized)
        {
            if (!userDatabaseMGR.TryGetCurrentRatingCount(accountMGR.FirstStrikeUserID, out currentRatingCount))
                Debug.LogWarning(userDatabaseMGR.LastError, this);
        }

        Badge[] badges = allBadges;
        for (int i = 0; i < badges.Length; i++)
        {
            Badge badge = badges[i];
            if (badge == null)
                continue;

            if (IsBadgeEarned(badge.assignedBadge, accountLoaded, membershipLoaded, currentRatingCount))
                badge.SetBadgeEarned();
            else
                badge.SetBadgeUnearned();
        }

        if (currentlyShown != null)
            RefreshSelectionControls();
    }

    void RefreshSelectionControls()
    {
        BadgeDesign? selectedBadge = ScriptMGR.Instance.userSettingsMGR.GetSelectedBadgeDesign();
        // Compares against the saved selection; with no saved selection, isSelected is false.
        bool isSelected = currentlyShown != null && selectedBadge.HasValue && selectedBadge.Value == currentlyShown.assignedBadge;

        alreadySet.SetActive(isSelected);
        // An earned badge shows exactly one of the two controls; an unearned badge that is not
        // selected shows neither.
        setBadge.SetActive(currentlyShown != null && currentlyShown.IsEarned && !isSelected);
    }

    bool IsBadgeEarned(BadgeDesign design, bool accountLoaded, bool membershipLoaded, int ratingCount)
    {
        AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
        MembershipMGR membershipMGR = ScriptMGR.Instance.membershipMGR;

        // The loaded flags guard the manager reads. Rating tiers are cumulative: a count of 150
        // earns Common and Uncommon but not Rare.
        switch (design)
        {
            case BadgeDesign.Verified:
                return accountLoaded && accountMGR.RecoveryEmailVerified;
            case BadgeDesign.Gold:
                return membershipLoaded && membershipMGR.CurrentMembershipTier == MembershipTier.Gold;
            case BadgeDesign.Vanguard:
                return membershipLoaded && membershipMGR.CurrentVanguardStatus != VanguardStatus.None;
            case BadgeDesign.RatedCommon:
                return ratingCount >= 10;
            case BadgeDesign.RatedUncommon:
                return ratingCount >= 100;
            case BadgeDesign.RatedRare:
                return ratingCount >= 1000;
            case BadgeDesign.RatedMythic:
                return ratingCount >= 10000;
            default:
                return false;
        }
    }

    public void InitializeNewBadgeNotice()
    {
        UserSettingsMGR userSettings = ScriptMGR.Instance.userSettingsMGR;
        bool acknowledged;
        BadgeDesign? pendingBadge;
        // Does nothing when there is no notice or it is already acknowledged.
        if (!userSettings.TryGetNewBadgeNotice(out acknowledged, out pendingBadge) || acknowledged)
            return;

        AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
        MembershipMGR membershipMGR = ScriptMGR.Instance.membershipMGR;
        UserDatabaseMGR userDatabaseMGR = ScriptMGR.Instance.userDatabaseMGR;
        // All three managers must be ready, because IsBadgeEarned is called below with both loaded
        // flags set to true.
        if (accountMGR == null || !accountMGR.IsAccountLoaded || membershipMGR == null || !membershipMGR.IsLoaded || userDatabaseMGR == null || !userDatabaseMGR.IsInitialized)
            return;

        int currentRatingCount;
        // A failed lookup leaves the existing notice unchanged.
        if (!userDatabaseMGR.TryGetCurrentRatingCount(accountMGR.FirstStrikeUserID, out currentRatingCount))
        {
            Debug.LogWarning(userDatabaseMGR.LastError, this);
            return;
        }

        BadgeDesign? highestEligibleBadge = null;
        Badge[] badges = allBadges;
        for (int i = 0; i < badges.Length; i++)
        {
            Badge badge = badges[i];
            if (badge == null || !IsBadgeEarned(badge.assignedBadge, true, true, currentRatingCount))
                continue;

            // "Highest" means the largest BadgeDesign enum value among earned badges.
            if (highestEligibleBadge == null || badge.assignedBadge > highestEligibleBadge.Value)
                highestEligibleBadge = badge.assignedBadge;
        }

        // If no badge is earned, null is stored.
        userSettings.SetNewBadgeNotice(highestEligibleBadge);
    }
}
