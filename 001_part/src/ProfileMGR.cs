/*
 * Keeps the loaded account's player profiles, each pairing a name with a list of arena player IDs,
 * and mirrors them into every profile dropdown. RefreshProfiles reloads the profiles from the user
 * database and keeps the current selection by ID. SelectProfile changes the selection, and
 * CreateProfile adds a profile and then selects it. ProfileChanged is raised whenever the list or
 * the selection is replaced.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class PlayerIdentityScope
{
    public string ProfileID { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> ArenaPlayerIds { get; set; } = new List<string>();

    /// <summary>
    /// Exact, case-sensitive match against the stored IDs.
    /// </summary>
    public bool ContainsArenaPlayer(string playerId)
    {
        return ArenaPlayerIds.Contains(playerId);
    }
}

public class ProfileMGR : MonoBehaviour
{
    [SerializeField] private TMP_Dropdown[] accountDropdown;
    /// <summary>
    /// Index into Profiles that the dropdowns display; kept in step with CurrentProfile.
    /// </summary>
    private int currentOption = 0;

    public List<PlayerIdentityScope> Profiles { get; private set; } = new List<PlayerIdentityScope>();
    public PlayerIdentityScope CurrentProfile { get; private set; }
    public event System.Action ProfileChanged;

    /// <summary>
    /// Reloads the profiles of the loaded account and rebuilds the profile dropdown options.
    /// </summary>
    public void RefreshProfiles()
    {
        if (!ScriptMGR.Instance.accountMGR.IsAccountLoaded)
        {
            return;
        }

        // Remembered by ID because the list is rebuilt from freshly loaded objects; if that
        // profile is gone, the selection falls back to the first entry.
        string currentProfileID = CurrentProfile?.ProfileID;

        if (!ScriptMGR.Instance.userDatabaseMGR.TryQueryProfiles(
                ScriptMGR.Instance.accountMGR.FirstStrikeUserID,
                out List<PlayerIdentityScope> loadedProfiles))
        {
            // On a failed query the existing list and selection stay as they were and no event
            // fires.
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError);
            return;
        }

        Profiles.Clear();
        Profiles.AddRange(loadedProfiles);
        currentOption = 0;

        if (!string.IsNullOrWhiteSpace(currentProfileID))
        {
            var retainedIndex = Profiles.FindIndex(profile =>
                profile.ProfileID == currentProfileID);

            if (retainedIndex >= 0)
            {
                currentOption = retainedIndex;
            }
        }

        // Null when the account has no profiles.
        CurrentProfile = Profiles.Count > 0 ? Profiles[currentOption] : null;
        PopulateProfileDropdown();
        ProfileChanged?.Invoke();
    }

    public void SelectProfile(int index)
    {
        if (index < 0 || index >= Profiles.Count)
        {
            return;
        }

        currentOption = index;
        CurrentProfile = Profiles[index];

        foreach (var profileDropdown in accountDropdown)
        {
            if (profileDropdown == null)
            {
                continue;
            }

            // Sets the shown value without invoking the dropdown's onValueChanged listeners.
            profileDropdown.SetValueWithoutNotify(currentOption);
            profileDropdown.RefreshShownValue();
        }

        ProfileChanged?.Invoke();
    }

    public bool CreateProfile(string profileName, List<string> arenaPlayerIDs)
    {
        if (!ScriptMGR.Instance.accountMGR.IsAccountLoaded)
        {
            Debug.LogWarning("Cannot create a profile before an account is loaded.");
            return false;
        }

        if (!ScriptMGR.Instance.userDatabaseMGR.TryCreateProfile(
                ScriptMGR.Instance.accountMGR.FirstStrikeUserID,
                profileName,
                arenaPlayerIDs,
                out string profileID))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError);
            return false;
        }

        RefreshProfiles();
        // Looked up by the ID the database returned, because its position in the reloaded list is
        // not known in advance.
        var createdIndex = Profiles.FindIndex(profile => profile.ProfileID == profileID);

        if (createdIndex < 0)
        {
            Debug.LogWarning(
                $"Profile '{profileName}' was created, but could not be selected. Refresh profiles to retry.");
            return false;
        }

        SelectProfile(createdIndex);
        PopulateProfileDropdown();
        return true;
    }

    /// <summary>
    /// Rebuilds every dropdown's options in Profiles order so that option indexes match list
    /// indexes, which SelectProfile relies on.
    /// </summary>
    private void PopulateProfileDropdown()
    {
        foreach (var profileDropdown in accountDropdown)
        {
            profileDropdown.ClearOptions();

            if (Profiles.Count > 0)
            {
                foreach (var profile in Profiles)
                {
                    profileDropdown.options.Add(new TMP_Dropdown.OptionData(profile.Name));
                }

                profileDropdown.SetValueWithoutNotify(currentOption);
                profileDropdown.RefreshShownValue();
            }
            else
            {
                CurrentProfile = null;
            }
        }
    }
}
