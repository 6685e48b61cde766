/*
 * Persists What's New view levels per signed-in user and per version through ScriptMGR's user
 * database manager. IsReady requires a loaded account with a non-blank FirstStrikeUserID and an
 * initialized user database. Reads return None while it is not ready; writes log a warning and are
 * dropped. Each call rechecks readiness and resolves the managers from ScriptMGR, so nothing is
 * cached between calls.
 */
using UnityEngine;

public class WhatsNewViewStateStore : MonoBehaviour, IWhatsNewViewStateStore
{
    public bool IsReady
    {
        get
        {
            AccountMGR accountMGR = ScriptMGR.Instance.accountMGR;
            UserDatabaseMGR userDatabaseMGR = ScriptMGR.Instance.userDatabaseMGR;

            return accountMGR != null
                && accountMGR.IsAccountLoaded
                && string.IsNullOrWhiteSpace(accountMGR.FirstStrikeUserID) == false
                && userDatabaseMGR != null
                && userDatabaseMGR.IsInitialized;
        }
    }

    public WhatsNewViewLevel GetViewedLevel(string version)
    {
        if (IsReady == false)
        {
            return WhatsNewViewLevel.None;
        }

        // Keyed by the account's FirstStrikeUserID plus the version string.
        return ScriptMGR.Instance.userDatabaseMGR.GetWhatsNewViewedLevel(ScriptMGR.Instance.accountMGR.FirstStrikeUserID, version);
    }

    public void SetViewedLevel(string version, WhatsNewViewLevel viewedLevel)
    {
        if (IsReady == false)
        {
            Debug.LogWarning("What's New view-state store is not ready.", this);

            return;
        }

        // The database call returns false on failure; its LastError is logged as a warning and not
        // thrown.
        if (ScriptMGR.Instance.userDatabaseMGR.SetWhatsNewViewedLevel(ScriptMGR.Instance.accountMGR.FirstStrikeUserID, version, viewedLevel) == false)
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
        }
    }
}
