/*
 * Lets the user edit the current profile's name, its linked arena accounts and which workspaces it
 * hides, with every edit held in per-profile drafts until saved. The drafts are keyed by ProfileID
 * and are cleared when a different user is signed in. RefreshProfile rebuilds the toggle lists on
 * each ProfileChanged event. Every edit calls UpdateSaveButton, which compares the drafts with the
 * saved values. SaveProfile commits the name, then the accounts, then the workspace exclusions,
 * and stops at the first database failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProfileCanvas : MonoBehaviour
{
    [SerializeField] private GameObject arenaAccountContent;
    [SerializeField] private GameObject arenaAccountPanel;
    [SerializeField] private GameObject deleteBTN;
    [SerializeField] private GameObject deleteConfirmation;
    [SerializeField] private GameObject editBTN;
    [SerializeField] private GameObject togglePrefab;
    [SerializeField] private GameObject saveBTN;
    [SerializeField] private GameObject workspacesContent;
    [SerializeField] private GameObject workspacesPanel;
    [SerializeField] private TMP_Dropdown profileSelection;
    [SerializeField] private TMP_InputField nameInput;
    /// <summary>
    /// Per ProfileID, the arena player IDs chosen in the UI. Each entry is seeded from
    /// profile.ArenaPlayerIds the first time GetArenaAccountDraft asks for it.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> arenaAccountDrafts = new();
    /// <summary>
    /// Per ProfileID, the IDs of workspaces switched off in the UI, compared case-insensitively.
    /// This is an editable copy of the matching savedWorkspaceExclusions entry, never the same set.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> workspaceExclusionDrafts = new();
    /// <summary>
    /// Snapshot of the exclusions loaded from the database, used only to detect unsaved workspace
    /// changes.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> savedWorkspaceExclusions = new();
    /// <summary>
    /// User the three draft dictionaries belong to. OnEnable clears them all when the signed-in
    /// user differs.
    /// </summary>
    private string draftUserID = "";
    private readonly List<GameObject> arenaAccountToggles = new();
    private readonly List<GameObject> workspaceToggles = new();
    private ProfileMGR profileMGR;

    /// <summary>
    /// Drafts are kept across disable and enable for the same user, so unsaved edits survive
    /// closing and reopening the panel. The subscriptions here are undone in OnDisable.
    /// </summary>
    private void OnEnable()
    {
        profileMGR = ScriptMGR.Instance.profileMGR;
        string userID = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;
        if (draftUserID != userID)
        {
            arenaAccountDrafts.Clear();
            workspaceExclusionDrafts.Clear();
            savedWorkspaceExclusions.Clear();
            draftUserID = userID;
        }

        profileMGR.ProfileChanged += RefreshProfile;
        nameInput.onValueChanged.AddListener(OnProfileNameChanged);
        RefreshProfile();
    }

    private void OnDisable()
    {
        if (profileMGR != null) profileMGR.ProfileChanged -= RefreshProfile;
        nameInput.onValueChanged.RemoveListener(OnProfileNameChanged);
    }

    /// <summary>
    /// Hides the name editor and the delete confirmation, so a rename in progress is dropped from
    /// view on every profile change. Delete is offered only while more than one profile exists.
    /// </summary>
    private void RefreshProfile()
    {
        bool hasProfile = profileMGR.CurrentProfile != null;
        editBTN.SetActive(hasProfile);
        deleteBTN.SetActive(hasProfile && profileMGR.Profiles.Count > 1);
        arenaAccountPanel.SetActive(hasProfile);
        workspacesPanel.SetActive(hasProfile);
        nameInput.gameObject.SetActive(false);
        deleteConfirmation.SetActive(false);

        PopulateArenaAccounts();
        PopulateWorkspaces();
        UpdateSaveButton();
    }

    /// <summary>
    /// Shows the name editor filled with the current name without firing OnProfileNameChanged.
    /// Because the input is now active, the later save check starts to compare names.
    /// </summary>
    public void EditProfileName()
    {
        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null) return;

        nameInput.SetTextWithoutNotify(profile.Name);
        nameInput.gameObject.SetActive(true);
        nameInput.Select();
        nameInput.ActivateInputField();
        UpdateSaveButton();
    }

    private void OnProfileNameChanged(string value)
    {
        UpdateSaveButton();
    }

    /// <summary>
    /// Returns true when the name is not being edited. Otherwise the trimmed text must not be blank
    /// and must not match another profile's name, ignoring case. Example: with "Main" stored on
    /// another profile, typing " main " is rejected. The profile's own name is excluded, so it can
    /// be retyped in a different case.
    /// </summary>
    private bool IsEditedNameValid(PlayerIdentityScope profile)
    {
        if (!nameInput.gameObject.activeSelf) return true;

        string newName = nameInput.text.Trim();
        if (string.IsNullOrWhiteSpace(newName)) return false;

        return !profileMGR.Profiles.Exists(other =>
            other.ProfileID != profile.ProfileID && string.Equals(other.Name, newName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the list is cleared before any new toggles
    /// are made. If the linked-account query fails, the list stays empty.
    /// </summary>
    private void PopulateArenaAccounts()
    {
        foreach (GameObject toggle in arenaAccountToggles)
            Destroy(toggle);
        arenaAccountToggles.Clear();

        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null) return;

        HashSet<string> draft = GetArenaAccountDraft(profile);
        string userID = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;
        if (!ScriptMGR.Instance.userDatabaseMGR.TryQueryLinkedArenaAccounts(userID, out List<string> arenaPlayerIDs))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError);
            return;
        }

        // If the account query fails, this map stays empty and each label falls back to the raw
        // player ID.
        Dictionary<string, string> playerNames = new();
        if (ScriptMGR.Instance.databaseQueryMGR.TryQueryAccounts(out List<AccountSummary> accounts))
        {
            foreach (AccountSummary account in accounts)
            {
                if (!string.IsNullOrWhiteSpace(account.PlayerId)) playerNames[account.PlayerId] = account.PlayerName;
            }
        }

        foreach (string arenaPlayerID in arenaPlayerIDs)
        {
            GameObject toggle = Instantiate(togglePrefab, arenaAccountContent.transform);
            toggle.SetActive(true);

            ToggleControl control = toggle.GetComponent<ToggleControl>();
            string label = playerNames.TryGetValue(arenaPlayerID, out string name) && !string.IsNullOrWhiteSpace(name)
                ? name : arenaPlayerID;
            control.label.text = label;
            // Checked state comes from the draft, not the saved profile, so unsaved ticks reappear
            // after a rebuild.
            control.toggle.SetIsOnWithoutNotify(draft.Contains(arenaPlayerID));
            control.toggle.interactable = true;
            control.toggle.onValueChanged.AddListener((bool isOn) => OnArenaAccountChanged(arenaPlayerID,
                isOn));

            arenaAccountToggles.Add(toggle);
        }
    }

    private void PopulateWorkspaces()
    {
        foreach (GameObject toggle in workspaceToggles)
            Destroy(toggle);
        workspaceToggles.Clear();

        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null) return;

        WorkspaceMGR workspaceMGR = ScriptMGR.Instance.workspaceMGR;
        if (workspaceMGR.Index == null) return;
        // If the saved exclusions can't be loaded, no workspace toggles are shown at all.
        if (!TryGetWorkspaceExclusionDraft(profile, out HashSet<string> exclusions)) return;

        MembershipMGR membershipMGR = ScriptMGR.Instance.membershipMGR;
        bool canCreateCustomDisplays = membershipMGR.IsLoaded && membershipMGR.CanCreateCustomDisplays;

        foreach (WorkspaceIndexEntry workspace in workspaceMGR.Workspaces)
        {
            // A workspace with TemplateId 3 is always shown as on and can't be switched.
            // SaveProfile also passes its ID to the database separately.
            bool requiredMainDisplay = workspace.TemplateId == 3;
            GameObject toggle = Instantiate(togglePrefab, workspacesContent.transform);
            toggle.SetActive(true);

            ToggleControl control = toggle.GetComponent<ToggleControl>();
            string workspaceID = workspace.WorkspaceId;
            control.label.text = workspace.Title;
            // On means visible, which is the opposite of being in the exclusion set.
            control.toggle.SetIsOnWithoutNotify(requiredMainDisplay || !exclusions.Contains(workspace.WorkspaceId));
            // A TemplateId 0 workspace is editable only once the membership is loaded and allows
            // custom displays. Non-editable toggles get no listener.
            bool editable = workspace.TemplateId != 0 || canCreateCustomDisplays;
            control.toggle.interactable = !requiredMainDisplay && editable;

            if (editable)
                control.toggle.onValueChanged.AddListener((bool isOn) => OnWorkspaceVisibilityChanged(workspaceID, isOn, control.toggle));

            workspaceToggles.Add(toggle);
        }
    }

    /// <summary>
    /// Loads a profile's exclusions from the database the first time they are needed. It stores one
    /// set as the saved snapshot and a separate copy as the draft. On failure nothing is cached, so
    /// the next call queries again.
    /// </summary>
    private bool TryGetWorkspaceExclusionDraft(PlayerIdentityScope profile, out HashSet<string> exclusions)
    {
        if (workspaceExclusionDrafts.TryGetValue(profile.ProfileID, out exclusions)) return true;

        string userID = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;
        if (!ScriptMGR.Instance.userDatabaseMGR.TryQueryProfileWorkspaceExclusions(userID, profile.ProfileID, out List<string> savedValues))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
            exclusions = null;
            return false;
        }

        HashSet<string> saved = new(savedValues, StringComparer.OrdinalIgnoreCase);
        savedWorkspaceExclusions[profile.ProfileID] = saved;
        exclusions = new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase);
        workspaceExclusionDrafts[profile.ProfileID] = exclusions;
        return true;
    }

    /// <summary>
    /// Switching a workspace off is refused if no other workspace would stay visible. Example: with
    /// A and B listed and B already excluded, switching A off finds no other visible entry, so A
    /// snaps back on without notifying.
    /// </summary>
    private void OnWorkspaceVisibilityChanged(string workspaceID, bool isOn, Toggle sourceToggle)
    {
        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null || !TryGetWorkspaceExclusionDraft(profile, out HashSet<string> exclusions)) return;

        if (isOn)
        {
            exclusions.Remove(workspaceID);
        }
        else
        {
            bool hasVisibleWorkspace = false;
            foreach (WorkspaceIndexEntry candidate in ScriptMGR.Instance.workspaceMGR.Workspaces)
            {
                if (candidate.WorkspaceId != workspaceID && !exclusions.Contains(candidate.WorkspaceId))
                {
                    hasVisibleWorkspace = true;
                    break;
                }
            }

            if (!hasVisibleWorkspace)
            {
                sourceToggle.SetIsOnWithoutNotify(true);
                return;
            }

            exclusions.Add(workspaceID);
        }

        UpdateSaveButton();
    }

    /// <summary>
    /// False when the profile's exclusions were never loaded. SetEquals uses the draft's
    /// case-insensitive comparer.
    /// </summary>
    private bool HasWorkspaceChanges(string profileID)
    {
        return workspaceExclusionDrafts.TryGetValue(profileID, out HashSet<string> draft) &&
               savedWorkspaceExclusions.TryGetValue(profileID, out HashSet<string> saved) &&
               !draft.SetEquals(saved);
    }

    /// <summary>
    /// The draft uses ordinal comparison, so IDs differing only in case count as different
    /// accounts.
    /// </summary>
    private HashSet<string> GetArenaAccountDraft(PlayerIdentityScope profile)
    {
        if (!arenaAccountDrafts.TryGetValue(profile.ProfileID, out HashSet<string> draft))
        {
            draft = new HashSet<string>(profile.ArenaPlayerIds, StringComparer.Ordinal);
            arenaAccountDrafts.Add(profile.ProfileID, draft);
        }

        return draft;
    }

    private void OnArenaAccountChanged(string arenaPlayerID,
        bool isOn)
    {
        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null) return;

        HashSet<string> draft = GetArenaAccountDraft(profile);
        if (isOn)
            draft.Add(arenaPlayerID);
        else
            draft.Remove(arenaPlayerID);

        UpdateSaveButton();
    }

    /// <summary>
    /// The save button shows only when something changed and the edited name is valid. Names are
    /// compared ordinally after trimming, so changing only the case, such as "Main" to "main",
    /// counts as a change.
    /// </summary>
    private void UpdateSaveButton()
    {
        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null)
        {
            saveBTN.SetActive(false);
            return;
        }

        bool accountChanges = !GetArenaAccountDraft(profile).SetEquals(profile.ArenaPlayerIds);
        bool nameChanges = nameInput.gameObject.activeSelf && !string.Equals(nameInput.text.Trim(), profile.Name,
            StringComparison.Ordinal);
        bool workspaceChanges = HasWorkspaceChanges(profile.ProfileID);
        saveBTN.SetActive((accountChanges || nameChanges || workspaceChanges) && IsEditedNameValid(profile));
    }

    /// <summary>
    /// Recomputes the same change checks, since this can be called while the button state is stale.
    /// A failing step logs LastError and returns, leaving every draft in place for a retry.
    /// </summary>
    public void SaveProfile()
    {
        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null) return;

        HashSet<string> draft = GetArenaAccountDraft(profile);
        string newName = nameInput.text.Trim();
        bool nameChanges = nameInput.gameObject.activeSelf && !string.Equals(newName, profile.Name,
            StringComparison.Ordinal);
        bool accountChanges = !draft.SetEquals(profile.ArenaPlayerIds);
        bool workspaceChanges = HasWorkspaceChanges(profile.ProfileID);
        if (!nameChanges && !accountChanges && !workspaceChanges)
        {
            UpdateSaveButton();
            return;
        }

        if (!IsEditedNameValid(profile))
        {
            Debug.LogWarning("A valid, unique profile name is required.", this);
            return;
        }

        string userID = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;
        bool nameCommitted = false;
        bool accountsCommitted = false;
        if (nameChanges)
        {
            if (!ScriptMGR.Instance.userDatabaseMGR.TryRenameProfile(userID, profile.ProfileID, newName))
            {
                Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
                return;
            }

            nameCommitted = true;
        }

        if (accountChanges)
        {
            if (!ScriptMGR.Instance.userDatabaseMGR.TrySetProfileArenaAccounts(userID, profile.ProfileID, new List<string>(draft)))
            {
                Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
                // The rename already reached the database, so profiles are reloaded to match it.
                if (nameCommitted) profileMGR.RefreshProfiles();
                return;
            }

            accountsCommitted = true;
        }

        if (workspaceChanges)
        {
            // Collects every workspace ID for the call, along with the ID of a TemplateId 3
            // workspace. If there are several, the last one wins; if there are none, the empty
            // initial value is passed.
            List<string> allWorkspaceIDs = new();
            string requiredID = "";
            foreach (WorkspaceIndexEntry workspace in ScriptMGR.Instance.workspaceMGR.Workspaces)
            {
                allWorkspaceIDs.Add(workspace.WorkspaceId);
                if (workspace.TemplateId == 3) requiredID = workspace.WorkspaceId;
            }

            if (!ScriptMGR.Instance.userDatabaseMGR.TrySetProfileWorkspaceExclusions(userID, profile.ProfileID,
                new List<string>(workspaceExclusionDrafts[profile.ProfileID]), allWorkspaceIDs, requiredID))
            {
                Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
                // The account draft is dropped because it was committed, so it reseeds from the
                // reloaded profile. The workspace draft is kept for a retry.
                if (accountsCommitted) arenaAccountDrafts.Remove(profile.ProfileID);
                if (nameCommitted || accountsCommitted) profileMGR.RefreshProfiles();
                return;
            }
        }

        // After a full save, all drafts are dropped so the next access rebuilds them from the
        // saved values.
        arenaAccountDrafts.Remove(profile.ProfileID);
        workspaceExclusionDrafts.Remove(profile.ProfileID);
        savedWorkspaceExclusions.Remove(profile.ProfileID);
        profileMGR.RefreshProfiles();
        UpdateSaveButton();
    }

    /// <summary>
    /// Creates a profile linked to every arena account of the user. The name is "New Profile", or
    /// "New Profile (2)", "(3)" and so on until no name matches, ignoring case. Example: if "New
    /// Profile" and "new profile (2)" exist, the name is "New Profile (3)". The name editor then
    /// opens for the current profile.
    /// </summary>
    public void AddNewProfile()
    {
        Debug.Log("AddNewProfile was trigered");

        if (profileMGR == null || !ScriptMGR.Instance.accountMGR.IsAccountLoaded) return;

        string userID = ScriptMGR.Instance.accountMGR.FirstStrikeUserID;
        if (!ScriptMGR.Instance.userDatabaseMGR.TryQueryLinkedArenaAccounts(userID, out List<string> arenaPlayerIDs))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
            return;
        }

        string profileName = "New Profile";
        int collisionNumber = 2;
        while (profileMGR.Profiles.Exists(profile => string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase)))
            profileName = $"New Profile ({collisionNumber++})";

        if (!profileMGR.CreateProfile(profileName, arenaPlayerIDs)) return;
        EditProfileName();
    }

    /// <summary>
    /// Never deletes the last remaining profile. If the database call fails, the confirmation stays
    /// open.
    /// </summary>
    public void ConfirmDeleteProfile()
    {
        PlayerIdentityScope profile = profileMGR.CurrentProfile;
        if (profile == null || profileMGR.Profiles.Count <= 1)
        {
            deleteConfirmation.SetActive(false);
            return;
        }

        if (!ScriptMGR.Instance.userDatabaseMGR.TryDeleteProfile(ScriptMGR.Instance.accountMGR.FirstStrikeUserID,
            profile.ProfileID))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
            return;
        }

        arenaAccountDrafts.Remove(profile.ProfileID);
        workspaceExclusionDrafts.Remove(profile.ProfileID);
        savedWorkspaceExclusions.Remove(profile.ProfileID);
        deleteConfirmation.SetActive(false);
        profileMGR.RefreshProfiles();
    }
}
