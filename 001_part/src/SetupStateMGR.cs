/*
 * Records which setup requirements are complete, at specific versions, in SetupState.json in the
 * settings folder. There is one list for installation-wide requirements and one per account ID.
 * Load must run before the queries; until then the in-memory state is empty and nothing reports
 * complete. Each Complete call that adds an entry writes the whole state back at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

public class SetupState
{
    public List<InstallationRequirementCompletion> InstallationCompletions { get; set; } = new();

    public List<AccountInstallationRequirementCompletion> AccountInstallationCompletions { get; set; } = new();
}

public class InstallationRequirementCompletion
{
    public string RequirementKey { get; set; } = "";

    public int CompletedVersion { get; set; }
}

public class AccountInstallationRequirementCompletion
{
    public string FirstStrikeUserID { get; set; } = "";

    public string RequirementKey { get; set; } = "";

    public int CompletedVersion { get; set; }
}

public class SetupStateMGR : MonoBehaviour
{
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Empty until Load runs, so earlier queries return false.
    /// </summary>
    private SetupState setupState = new();

    private string SetupStatePath
    {
        get
        {
            return Path.Combine(SettingsStore.SettingsFolder, "SetupState.json");
        }
    }

    public void Load()
    {
        // A missing file is created at once with empty lists, so later loads find a file.
        if (!File.Exists(SetupStatePath))
        {
            setupState = new SetupState();
            Save();
            return;
        }

        string json = File.ReadAllText(SetupStatePath);
        setupState = JsonSerializer.Deserialize<SetupState>(json, jsonOptions) ?? new SetupState();
    }

    public bool IsInstallationRequirementComplete(string requirementKey, int requiredVersion)
    {
        // Needs an exact version match, not "at least": completing key "X" at version 1 does not
        // satisfy a check for version 2.
        return setupState.InstallationCompletions.Any(completion => completion.RequirementKey == requirementKey && completion.CompletedVersion == requiredVersion);
    }

    public void CompleteInstallationRequirement(string requirementKey, int completedVersion)
    {
        // Skips duplicates. The same key at another version is added as a separate entry, so older
        // versions stay listed.
        if (IsInstallationRequirementComplete(requirementKey, completedVersion))
        {
            return;
        }

        setupState.InstallationCompletions.Add(new InstallationRequirementCompletion
        {
            RequirementKey = requirementKey,
            CompletedVersion = completedVersion
        });
        Save();
    }

    public bool IsAccountInstallationRequirementComplete(string firstStrikeUserID, string requirementKey, int requiredVersion)
    {
        // The user ID, key and version must all match, so completion by one account does not count
        // for another.
        return setupState.AccountInstallationCompletions.Any(completion => completion.FirstStrikeUserID == firstStrikeUserID && completion.RequirementKey == requirementKey && completion.CompletedVersion == requiredVersion);
    }

    public void CompleteAccountInstallationRequirement(string firstStrikeUserID, string requirementKey, int completedVersion)
    {
        if (IsAccountInstallationRequirementComplete(firstStrikeUserID, requirementKey, completedVersion))
        {
            return;
        }

        setupState.AccountInstallationCompletions.Add(new AccountInstallationRequirementCompletion
        {
            FirstStrikeUserID = firstStrikeUserID,
            RequirementKey = requirementKey,
            CompletedVersion = completedVersion
        });
        Save();
    }

    private void Save()
    {
        // Creates the folder before writing, because the first Save can come from Load when
        // nothing exists yet.
        Directory.CreateDirectory(SettingsStore.SettingsFolder);
        string json = JsonSerializer.Serialize(setupState, jsonOptions);
        File.WriteAllText(SetupStatePath, json);
    }
}
