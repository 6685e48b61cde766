/*
 * Reads and writes per-user preferences as string settings in userDatabaseMGR, keyed by the
 * current account's user ID. Each getter returns a fixed default when settings are not ready or
 * the stored value is missing or invalid. Each setter checks its input and, on a problem, logs a
 * warning and returns false without saving. Enum settings are stored by name. The new-badge notice
 * tells apart never set, cleared and set, and raises NewBadgeNoticeChanged after each successful
 * save.
 */
using System;
using UnityEngine;

public class UserSettingsMGR : MonoBehaviour
{
    private const string cardOfTheDayLanguageKey = "CardOfTheDayLanguage";
    private const string communityRatingsVisibilityKey = "CommunityRatingsVisibility";
    private const string defaultCardOfTheDayLanguage = "en";
    private const string newBadgeNoticeKey = "NewBadgeNotice";
    private const string selectedBadgeDesignKey = "SelectedBadgeDesign";
    private const string whatsNewViewLevelKey = "WhatsNewViewLevel";

    public event Action NewBadgeNoticeChanged;

    /// <summary>
    /// True only when an account is loaded with a non-blank user ID and the user database reports
    /// itself initialized. Every method checks this before touching the database.
    /// </summary>
    public bool IsReady
    {
        get
        {
            AccountMGR accounts = ScriptMGR.Instance.accountMGR;
            UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
            return accounts != null && accounts.IsAccountLoaded && !string.IsNullOrWhiteSpace(accounts.FirstStrikeUserID)
                && database != null && database.IsInitialized;
        }
    }

    public string GetCardOfTheDayLanguage()
    {
        if (!IsReady)
            return defaultCardOfTheDayLanguage;

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;

        // A missing, unreadable or blank value falls back to "en".
        if (!database.TryGetUserSetting(accounts.FirstStrikeUserID, cardOfTheDayLanguageKey, out string language) ||
            string.IsNullOrWhiteSpace(language))
            return defaultCardOfTheDayLanguage;

        // Stored values are normalized on read as well, so " EN " comes back as "en".
        return language.Trim().ToLowerInvariant();
    }

    public bool SetCardOfTheDayLanguage(string language)
    {
        if (!IsReady)
        {
            Debug.LogWarning("User settings are not ready.", this);
            return false;
        }

        if (string.IsNullOrWhiteSpace(language))
        {
            Debug.LogWarning("A Card of the Day language is required.", this);
            return false;
        }

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        // Trimmed and lowercased before saving, so " Fr " is stored as "fr".
        string normalizedLanguage = language.Trim().ToLowerInvariant();

        bool saved = database.SetUserSetting(accounts.FirstStrikeUserID, cardOfTheDayLanguageKey, normalizedLanguage);

        if (!saved)
            Debug.LogWarning(database.LastError, this);

        return saved;
    }

    public WhatsNewViewLevel GetWhatsNewViewLevel()
    {
        if (!IsReady)
            return WhatsNewViewLevel.Significant;

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;

        if (!database.TryGetUserSetting(accounts.FirstStrikeUserID, whatsNewViewLevelKey, out string value))
            return WhatsNewViewLevel.Significant;

        // Parsing ignores case and also accepts numeric strings, so the range check below is what
        // rejects numbers outside Features through All.
        if (!Enum.TryParse(value, true, out WhatsNewViewLevel viewLevel))
            return WhatsNewViewLevel.Significant;

        // Any parsed value outside Features through All reads as Significant.
        return viewLevel is >= WhatsNewViewLevel.Features and <= WhatsNewViewLevel.All
            ? viewLevel
            : WhatsNewViewLevel.Significant;
    }

    public bool SetWhatsNewViewLevel(WhatsNewViewLevel viewLevel)
    {
        if (!IsReady)
        {
            Debug.LogWarning("User settings are not ready.", this);
            return false;
        }

        // Uses the same range as the getter, so a level that would read back as Significant is
        // never saved.
        if (viewLevel is < WhatsNewViewLevel.Features or > WhatsNewViewLevel.All)
        {
            Debug.LogWarning($"Invalid What's New view level: {viewLevel}", this);
            return false;
        }

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        // Stored as the enum name, which the getter parses back without regard to case.
        bool saved = database.SetUserSetting(
            accounts.FirstStrikeUserID,
            whatsNewViewLevelKey,
            viewLevel.ToString());

        if (!saved)
            Debug.LogWarning(database.LastError, this);

        return saved;
    }

    public bool GetCommunityRatingsAlwaysShow()
    {
        if (!IsReady)
            return false;

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;

        // Only a stored "AlwaysShow", in any case, reads as true. A missing value or "AfterIRate"
        // reads as false.
        return database.TryGetUserSetting(
                   accounts.FirstStrikeUserID,
                   communityRatingsVisibilityKey,
                   out string value) &&
               string.Equals(value, "AlwaysShow", StringComparison.OrdinalIgnoreCase);
    }

    public bool SetCommunityRatingsAlwaysShow(bool alwaysShow)
    {
        if (!IsReady)
        {
            Debug.LogWarning("User settings are not ready.", this);
            return false;
        }

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        // False is saved as "AfterIRate" rather than by removing the setting.
        string value = alwaysShow ? "AlwaysShow" : "AfterIRate";
        bool saved = database.SetUserSetting(
            accounts.FirstStrikeUserID,
            communityRatingsVisibilityKey,
            value);

        if (!saved)
            Debug.LogWarning(database.LastError, this);

        return saved;
    }

    public BadgeDesign? GetSelectedBadgeDesign()
    {
        if (!IsReady)
            return null;

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;

        // Parsing here is case-sensitive. IsDefined rejects numeric strings such as "999" that
        // parse to a value with no named member, so they read as no badge.
        if (!database.TryGetUserSetting(
                accounts.FirstStrikeUserID,
                selectedBadgeDesignKey,
                out string value) ||
            !Enum.TryParse(value, out BadgeDesign badge) ||
            !Enum.IsDefined(typeof(BadgeDesign), badge))
        {
            return null;
        }

        return badge;
    }

    public bool SetSelectedBadgeDesign(BadgeDesign badge)
    {
        if (!IsReady)
        {
            Debug.LogWarning("User settings are not ready.", this);
            return false;
        }

        // Rejects integers cast to BadgeDesign that have no name, which would otherwise be stored
        // as a bare number.
        if (!Enum.IsDefined(typeof(BadgeDesign), badge))
        {
            Debug.LogWarning($"Invalid badge design: {badge}", this);
            return false;
        }

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        bool saved = database.SetUserSetting(
            accounts.FirstStrikeUserID,
            selectedBadgeDesignKey,
            badge.ToString());

        if (!saved)
            Debug.LogWarning(database.LastError, this);

        return saved;
    }

    /// <summary>
    /// Returns false only when settings are not ready, the database reports an error, or the stored
    /// value is unreadable. True with initialized false means the setting was never written. True
    /// with initialized true and a null badge means "None" was stored.
    /// </summary>
    public bool TryGetNewBadgeNotice(out bool initialized, out BadgeDesign? badge)
    {
        initialized = false;
        badge = null;

        if (!IsReady)
            return false;

        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        string userId = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;

        if (!database.TryGetUserSetting(userId, newBadgeNoticeKey, out string value))
        {
            // A missing value with an empty LastError is read as never set rather than as a
            // failure.
            if (!string.IsNullOrEmpty(database.LastError))
            {
                Debug.LogWarning(database.LastError, this);
                return false;
            }

            return true;
        }

        initialized = true;

        // "None" is what SetNewBadgeNotice stores for a null badge.
        if (value == "None")
            return true;

        if (!Enum.TryParse(value, out BadgeDesign savedBadge) ||
            !Enum.IsDefined(typeof(BadgeDesign), savedBadge))
        {
            // initialized stays true here, because a value was found.
            Debug.LogWarning($"Invalid saved badge notice: {value}", this);
            return false;
        }

        badge = savedBadge;
        return true;
    }

    /// <summary>
    /// A null badge clears the notice by storing "None". A badge with no named member is rejected
    /// without a warning.
    /// </summary>
    public bool SetNewBadgeNotice(BadgeDesign? badge)
    {
        if (!IsReady)
        {
            Debug.LogWarning("User settings are not ready.", this);
            return false;
        }

        if (badge.HasValue && !Enum.IsDefined(typeof(BadgeDesign), badge.Value))
            return false;

        AccountMGR accounts = ScriptMGR.Instance.accountMGR;
        UserDatabaseMGR database = ScriptMGR.Instance.userDatabaseMGR;
        string value = badge.HasValue ? badge.Value.ToString() : "None";
        bool saved = database.SetUserSetting(
            accounts.FirstStrikeUserID,
            newBadgeNoticeKey,
            value);

        if (!saved)
            Debug.LogWarning(database.LastError, this);

        // Listeners are notified only after a successful save, so they can read the new value back
        // through TryGetNewBadgeNotice.
        if (saved)
            NewBadgeNoticeChanged?.Invoke();

        return saved;
    }
}
