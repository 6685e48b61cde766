/*
 * Keeps each account's workspace layouts, or displays, as one JSON file per workspace plus a
 * shared index file, and tracks which workspace is current. InitializeForAccount chooses a
 * per-account folder, copies in files from the older shared folder, loads the index, installs or
 * updates the built-in templates shipped as Resources text assets, and selects a starting
 * workspace. Index, CurrentWorkspace and the profile-filtered list are shared by every method, and
 * the dropdown mirrors that filtered list. Edits are made on JSON deep copies and written back by
 * ApplyWorkspaceDraft, and every change of the current workspace raises WorkspaceChanged. A
 * built-in workspace counts as customized when the SHA-256 of its JSON, with the ID blanked,
 * differs from the hash stored at install time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TMPro;
using UnityEngine;

public class WorkspaceMGR : MonoBehaviour
{
    /// <summary>
    /// The dropdown's option indexes match positions in profileWorkspaces one to one, and
    /// SelectDisplay relies on that when it maps a chosen index back to an entry.
    /// </summary>
    [SerializeField] TMP_Dropdown displayDropdown;
    private const int MatchHistoryTemplateId = 1;

    /// <summary>
    /// Index and workspace files with a lower SchemaVersion are raised to this value and rewritten
    /// when loaded. Apart from the content-type rename and the null display-setting defaults in
    /// LoadWorkspace, no per-version conversion runs, so raising this number alone changes no data.
    /// </summary>
    public const int CurrentSchemaVersion = 5;
    /// <summary>
    /// These content-type strings are written into each item's ContentType in the saved JSON, so
    /// changing a value leaves already saved items with the old string.
    /// </summary>
    public const string CardContentType = "card";
    public const string CardInfoContentType = "card-info";
    public const string CardSearchContentType = "card-search";
    public const string DataTableContentType = "data-table";
    /// <summary>
    /// The stored value stays "deck" even though the constant is named for the multi-card viewer.
    /// Existing files hold this string.
    /// </summary>
    public const string MultiCardViewerContentType = "deck";
    /// <summary>
    /// LoadWorkspace rewrites items carrying this value to DataTableContentType through
    /// MigrateWorkspaceContentTypes and saves the file.
    /// </summary>
    private const string LegacyMatchListContentType = "match-list";

    /// <summary>
    /// Both SynchronizeIncludedWorkspaceTemplates and GetIncludedWorkspaceTemplate load every
    /// TextAsset under this Resources path and parse it as a template.
    /// </summary>
    private const string WorkspaceTemplatesResourcePath = "WorkspaceTemplates";
    /// <summary>
    /// Subscribers receive the live CurrentWorkspace object, not a copy, so changing it in a
    /// handler changes the manager's state without saving it.
    /// </summary>
    public event Action<WorkspaceConfig> WorkspaceChanged;
    /// <summary>
    /// The instance whose ProfileChanged event this component joined, kept so that
    /// re-initialization and OnDestroy unsubscribe from that same instance.
    /// </summary>
    ProfileMGR subscribedProfileMGR;
    /// <summary>
    /// This is null until InitializeForAccount runs. Until then WorkspacesFolder falls back to the
    /// shared pre-account folder.
    /// </summary>
    private string accountWorkspacesFolder;
    /// <summary>
    /// Together with a non-null Index, this makes a repeat InitializeForAccount call for the same
    /// user return without reloading.
    /// </summary>
    private string initializedUserID = "";

    /// <summary>
    /// Before account initialization this resolves to the same shared folder that
    /// MigrateLegacyWorkspaces reads from. Afterwards it resolves to the account subfolder beneath
    /// it.
    /// </summary>
    public string WorkspacesFolder => accountWorkspacesFolder ?? Path.Combine(SettingsStore.SettingsFolder, "Workspaces");
    public string IndexPath => Path.Combine(WorkspacesFolder, "WorkspaceIndex.json");
    public WorkspaceConfig CurrentWorkspace { get; private set; }
    public WorkspaceIndex Index { get; private set; }
    public IReadOnlyList<WorkspaceIndexEntry> Workspaces => Index.Workspaces;
    /// <summary>
    /// This holds the index entries not excluded for the current profile, in index order. It is
    /// rebuilt only by RefreshProfileWorkspaceList.
    /// </summary>
    public IReadOnlyList<WorkspaceIndexEntry> ProfileWorkspaces => profileWorkspaces;

    /// <summary>
    /// One options instance serves loading, saving, cloning and hashing. Enums are written as
    /// camelCase names but numeric values are still accepted on read. Because template hashes are
    /// taken from this exact serialized text, changing these options changes every hash and makes
    /// existing built-in workspaces compare as customized.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
    private readonly List<WorkspaceIndexEntry> profileWorkspaces = new List<WorkspaceIndexEntry>();

    /// <summary>
    /// Handles ProfileChanged by rebuilding the profile list. If the current workspace is now
    /// hidden or inaccessible, it switches first to an accessible workspace in the same preferred
    /// section, then to any accessible one. When the list can't be rebuilt, it logs a warning and
    /// leaves both the selection and the dropdown unchanged.
    /// </summary>
    private void OnProfileChanged()
    {
        if (!RefreshProfileWorkspaceList())
        {
            Debug.LogWarning("WorkspaceMGR: Unable to refresh profile workspace visibility.", this);
            return;
        }

        // This is null when nothing is selected yet, which forces the replacement branch below.
        var currentEntry = Index.Workspaces.FirstOrDefault(entry =>
            CurrentWorkspace != null && entry.WorkspaceId == CurrentWorkspace.WorkspaceId);

        if (currentEntry == null || !profileWorkspaces.Contains(currentEntry) || !CanAccessWorkspace(currentEntry))
        {
            // With no current entry, the same-section search matches nothing and the plain
            // first-accessible search decides.
            var replacementEntry =
                profileWorkspaces.FirstOrDefault(entry =>
                    currentEntry != null && entry.PreferredSection == currentEntry.PreferredSection && CanAccessWorkspace(entry))
                ?? profileWorkspaces.FirstOrDefault(CanAccessWorkspace);

            if (replacementEntry != null)
            {
                SelectWorkspace(replacementEntry.WorkspaceId);
            }
            else
            {
                Debug.LogWarning("WorkspaceMGR: No accessible workspaces are available for the selected profile.", this);
            }
        }

        PopulateDisplayDropdown();
    }

    /// <summary>
    /// Removing the handler stops the longer-lived profile manager from calling into a destroyed
    /// component.
    /// </summary>
    void OnDestroy()
    {
        if (subscribedProfileMGR != null)
        {
            subscribedProfileMGR.ProfileChanged -= OnProfileChanged;
        }
    }

    /// <summary>
    /// Copies workspace JSON files from the shared pre-account folder into this account's folder,
    /// once per install. A marker file records which account folder claimed the legacy files, so
    /// only that account ever receives them. Must run after accountWorkspacesFolder is set, because
    /// it reads that folder's name and IndexPath.
    /// </summary>
    private void MigrateLegacyWorkspaces()
    {
        string legacyWorkspacesFolder =
            Path.Combine(SettingsStore.SettingsFolder, "Workspaces");
        string legacyIndexPath =
            Path.Combine(legacyWorkspacesFolder, "WorkspaceIndex.json");
        string migrationMarkerPath =
            Path.Combine(
                legacyWorkspacesFolder,
                "AccountWorkspaceMigration.txt");
        string accountFolderName =
            Path.GetFileName(accountWorkspacesFolder);

        // With no legacy index, there is nothing to migrate.
        if (!File.Exists(legacyIndexPath))
            return;

        // Once a marker exists, only the account named in it continues. Rerunning for that account
        // only fills in files that a broken earlier copy missed, because existing files are never
        // overwritten.
        if (File.Exists(migrationMarkerPath))
        {
            string migratedAccountFolderName =
                File.ReadAllText(migrationMarkerPath).Trim();

            if (migratedAccountFolderName != accountFolderName)
                return;
        }
        else
        {
            // An account that already has its own index does not claim the legacy files. Otherwise
            // the marker is written before any copy, so a failure partway through resumes for the
            // same account on the next start.
            if (File.Exists(IndexPath))
                return;

            File.WriteAllText(
                migrationMarkerPath,
                accountFolderName);
        }

        Directory.CreateDirectory(
            accountWorkspacesFolder);

        // Only top-level .json files are read, so the hashed account subfolders under the same
        // folder are never walked. The legacy index is skipped here and copied last.
        foreach (string sourcePath in
            Directory.GetFiles(
                legacyWorkspacesFolder,
                "*.json",
                SearchOption.TopDirectoryOnly))
        {
            string fileName =
                Path.GetFileName(sourcePath);

            if (fileName == "WorkspaceIndex.json")
                continue;

            string destinationPath =
                Path.Combine(
                    accountWorkspacesFolder,
                    fileName);

            // Files already present in the account folder are kept as they are.
            if (!File.Exists(destinationPath))
                File.Copy(sourcePath, destinationPath);
        }

        // The index is copied only if the account has none, so an index written earlier is never
        // replaced.
        if (!File.Exists(IndexPath))
            File.Copy(legacyIndexPath, IndexPath);

        Debug.Log(
            $"WorkspaceMGR: Legacy workspace migration completed for account folder '{accountFolderName}'.");
    }

    /// <summary>
    /// Points the manager at the given user's folder, migrates legacy files, reloads the index and
    /// the current workspace, and re-subscribes to profile changes. Most public members dereference
    /// Index, so this must run first. A blank user ID throws ArgumentException.
    /// </summary>
    public void InitializeForAccount(string firstStrikeUserID)
    {
        if (string.IsNullOrWhiteSpace(firstStrikeUserID))
            throw new ArgumentException(
                "A First Strike user ID is required.",
                nameof(firstStrikeUserID));

        // Repeat calls for an already loaded user are ignored. Because the user ID is stored only
        // after Initialize returns, a call that threw is redone in full next time.
        if (initializedUserID == firstStrikeUserID && Index != null)
            return;

        using SHA256 sha256 = SHA256.Create();
        // The folder name is the SHA-256 of the UTF-8 user ID as uppercase hex with the dashes
        // removed, always 64 characters. The raw ID therefore never appears in the path, and the
        // name holds only hex digits.
        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(firstStrikeUserID));
        string accountFolderName = BitConverter.ToString(hash).Replace("-", "");

        accountWorkspacesFolder = Path.Combine(
            SettingsStore.SettingsFolder,
            "Workspaces",
            accountFolderName);

        MigrateLegacyWorkspaces();

        // These are cleared so that the previous account's index and workspace are not used while
        // the new folder loads.
        Index = null;
        CurrentWorkspace = null;

        Initialize();

        initializedUserID = firstStrikeUserID;
        // The list is emptied here and stays empty until RefreshProfileWorkspaceList runs, for
        // example on the next ProfileChanged.
        profileWorkspaces.Clear();

        // Leaving the old profile manager first means repeated initialization never attaches the
        // handler twice.
        if (subscribedProfileMGR != null)
        {
            subscribedProfileMGR.ProfileChanged -= OnProfileChanged;
        }
        subscribedProfileMGR = ScriptMGR.Instance.profileMGR;
        subscribedProfileMGR.ProfileChanged += OnProfileChanged;
    }

    /// <summary>
    /// Order matters. Template sync can add entries, so the empty check must come after it. Section
    /// states need the synced entries. The default choice is the MatchHistory section default, else
    /// the first template-based entry, else the first entry.
    /// </summary>
    private void Initialize()
    {
        Index = LoadOrCreateIndex();
        SynchronizeIncludedWorkspaceTemplates();

        if (Index.Workspaces.Count == 0)
            throw new Exception("No workspace templates are available.");

        InitializeWorkspaceSectionStates();

        var defaultEntry = GetSectionDefaultEntry(WorkspaceSection.MatchHistory)
            ?? Index.Workspaces.FirstOrDefault(entry => entry.TemplateId != 0)
            ?? Index.Workspaces[0];

        SelectWorkspace(defaultEntry.WorkspaceId);
        PopulateDisplayDropdown();
    }

    /// <summary>
    /// When no index exists, creates an empty one at the current schema version and writes it to
    /// disk at once. A file holding the JSON literal null throws. An older schema version is raised
    /// and saved, while a newer one is loaded unchanged.
    /// </summary>
    public WorkspaceIndex LoadOrCreateIndex()
    {
        Directory.CreateDirectory(WorkspacesFolder);

        if (!File.Exists(IndexPath))
        {
            var index = new WorkspaceIndex
            {
                SchemaVersion = CurrentSchemaVersion
            };
            SaveIndex(index);
            return index;
        }

        var indexJson = File.ReadAllText(IndexPath);
        var loadedIndex = JsonSerializer.Deserialize<WorkspaceIndex>(indexJson, jsonOptions)
            ?? throw new Exception("Unable to load WorkspaceIndex.json.");
        if (loadedIndex.SchemaVersion < CurrentSchemaVersion)
        {
            loadedIndex.SchemaVersion = CurrentSchemaVersion;
            SaveIndex(loadedIndex);
        }
        return loadedIndex;
    }

    /// <summary>
    /// True only when the current workspace is registered and user-created, meaning TemplateId 0.
    /// Template-based workspaces are refused by DeleteWorkspace.
    /// </summary>
    public bool CanDeleteCurrentWorkspace
    {
        get
        {
            if (CurrentWorkspace == null || Index == null)
                return false;

            var entry = Index.Workspaces.FirstOrDefault(workspace =>
                workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

            return entry != null && entry.TemplateId == 0;
        }
    }

    /// <summary>
    /// Reads every template asset and drops any that fail to parse, lack a workspace, have a
    /// TemplateId or TemplateVersion of zero or less, or repeat an ID already seen. It then walks
    /// the rest in ascending ID order. Each template is installed if missing; otherwise its
    /// customized flag is refreshed, its routing metadata copied and, if uncustomized and older,
    /// its content replaced. The index is saved once at the end, only when something changed.
    /// </summary>
    private void SynchronizeIncludedWorkspaceTemplates()
    {
        var templateFiles = Resources.LoadAll<TextAsset>(WorkspaceTemplatesResourcePath);
        var templates = new List<WorkspaceTemplateDefinition>();
        var seenTemplateIds = new HashSet<int>();

        foreach (var templateFile in templateFiles)
        {
            WorkspaceTemplateDefinition template;
            try
            {
                template = JsonSerializer.Deserialize<WorkspaceTemplateDefinition>(
                    templateFile.text,
                    jsonOptions);
            }
            catch (Exception exception)
            {
                Debug.LogError($"Unable to load workspace template '{templateFile.name}': {exception.Message}");
                continue;
            }

            if (template == null
                || template.Workspace == null
                || template.TemplateId <= 0
                || template.TemplateVersion <= 0)
            {
                Debug.LogError($"Workspace template '{templateFile.name}' is invalid.");
                continue;
            }
            // HashSet.Add returns false for a repeat ID, so only the first asset returned by
            // Resources.LoadAll for an ID is kept.
            if (!seenTemplateIds.Add(template.TemplateId))
            {
                Debug.LogError($"Duplicate workspace TemplateId '{template.TemplateId}' was found.");
                continue;
            }
            templates.Add(template);
        }

        bool indexChanged = false;
            foreach (var template in templates.OrderBy(template => template.TemplateId))
            {
                var installedEntry = Index.Workspaces.FirstOrDefault(workspace =>
                    workspace.TemplateId == template.TemplateId);

                // The customized flag is recomputed from disk before the version check, so edits
                // made since the last sync protect the workspace from being overwritten below.
                if (installedEntry != null && RefreshWorkspaceCustomizationState(installedEntry))
                    indexChanged = true;

                // A newly installed entry already matches its template, so the remaining steps are
                // skipped for it.
                if (installedEntry == null)
                {
                    InstallIncludedWorkspaceTemplate(template);
                    indexChanged = true;
                    continue;
                }

                // Section routing follows the template even for customized workspaces. Only the
                // layout content is protected.
                if (installedEntry != null && ApplyTemplateRoutingMetadata(installedEntry, template))
                {
                    indexChanged = true;
                }

                // For example, an installed entry at version 2 with template version 3 is replaced
                // if uncustomized. If customized, its content stays and the entry keeps version 2,
                // so it is rechecked on every start.
                if (!installedEntry.IsCustomized
                    && installedEntry.TemplateVersion < template.TemplateVersion)
                {
                    UpdateIncludedWorkspaceTemplate(installedEntry, template);
                    indexChanged = true;
                }
            }

        if (indexChanged)
            SaveIndex(Index);
    }

    /// <summary>
    /// Cloning keeps the parsed template object unchanged. A new GUID becomes the workspace ID, and
    /// the hash is taken with the ID blanked, so it matches what later comparisons compute. The
    /// workspace file is written here, but the caller saves the index.
    /// </summary>
    private void InstallIncludedWorkspaceTemplate(WorkspaceTemplateDefinition template)
    {
        var workspace = CloneWorkspace(template.Workspace);
        workspace.SchemaVersion = CurrentSchemaVersion;
        workspace.WorkspaceId = Guid.NewGuid().ToString();

        var entry = new WorkspaceIndexEntry
        {
            WorkspaceId = workspace.WorkspaceId,
            TemplateId = template.TemplateId,
            TemplateVersion = template.TemplateVersion,
            TemplateHash = GetWorkspaceTemplateHash(workspace),
            IsCustomized = false,
            PreferredSection = template.PreferredSection,
            IsSectionDefault = template.IsSectionDefault,
            Title = workspace.Title
        };

        Index.Workspaces.Add(entry);
        SaveWorkspace(workspace);
    }

    /// <summary>
    /// Overwrites an installed template workspace in place. Keeping the entry's existing ID writes
    /// the new content to the same file path and keeps section states that point at it valid. The
    /// caller saves the index.
    /// </summary>
    private void UpdateIncludedWorkspaceTemplate(
        WorkspaceIndexEntry entry,
        WorkspaceTemplateDefinition template)
    {
        var workspace = CloneWorkspace(template.Workspace);
        workspace.SchemaVersion = CurrentSchemaVersion;
        workspace.WorkspaceId = entry.WorkspaceId;

        entry.TemplateHash = GetWorkspaceTemplateHash(workspace);
        entry.TemplateVersion = template.TemplateVersion;
        // The content now equals the template again, so the workspace counts as uncustomized until
        // edited.
        entry.IsCustomized = false;
        entry.PreferredSection = template.PreferredSection;
        entry.IsSectionDefault = template.IsSectionDefault;
        entry.Title = workspace.Title;
        SaveWorkspace(workspace);
    }

    /// <summary>
    /// Always writes the whole index and creates the folder first, so it works before anything else
    /// has been saved.
    /// </summary>
    public void SaveIndex(WorkspaceIndex index)
    {
        Directory.CreateDirectory(WorkspacesFolder);
        string indexJson = JsonSerializer.Serialize(index, jsonOptions);
        File.WriteAllText(IndexPath, indexJson);
    }

    /// <summary>
    /// Reads a workspace from disk and throws FileNotFoundException if its file is missing. It
    /// renames legacy content types, fills null display settings and widget defaults, and raises
    /// the schema version. The file is rewritten only if any of those changed anything. Template
    /// sync calls this before hashing, so these repairs land on disk before the customized check.
    /// </summary>
    public WorkspaceConfig LoadWorkspace(string workspaceId)
    {
        string workspacePath = GetWorkspacePath(workspaceId);
        if (!File.Exists(workspacePath))
            throw new FileNotFoundException($"Workspace '{workspaceId}' could not be found.", workspacePath);

        string workspaceJson = File.ReadAllText(workspacePath);
        var workspace = JsonSerializer.Deserialize<WorkspaceConfig>(workspaceJson, jsonOptions)
            ?? throw new Exception($"Unable to load workspace '{workspaceId}'.");

        bool workspaceChanged = MigrateWorkspaceContentTypes(workspace);

        if (workspace.DisplaySettings == null)
        {
            workspace.DisplaySettings = new WorkspaceDisplaySettings();
            workspaceChanged = true;
        }

        if (workspace.DisplaySettings.WidgetDefaults == null)
        {
            workspace.DisplaySettings.WidgetDefaults = new DisplayWidgetDefaults();
            workspaceChanged = true;
        }

        if (workspace.SchemaVersion < CurrentSchemaVersion)
        {
            workspace.SchemaVersion = CurrentSchemaVersion;
            workspaceChanged = true;
        }

        if (workspaceChanged)
            SaveWorkspace(workspace);

        return workspace;
    }

    /// <summary>
    /// Returns a deep JSON copy for editing. Changes to it reach CurrentWorkspace only through
    /// ApplyWorkspaceDraft.
    /// </summary>
    public WorkspaceConfig CreateCurrentWorkspaceDraft()
    {
        if (CurrentWorkspace == null)
            throw new Exception("There is no current workspace to edit.");

        return CloneWorkspace(CurrentWorkspace);
    }

    /// <summary>
    /// True when the current workspace is registered and came from a built-in template, meaning
    /// TemplateId is not 0.
    /// </summary>
    public bool CurrentWorkspaceHasTemplate
    {
        get
        {
            if (CurrentWorkspace == null || Index == null)
                return false;

            var entry = Index.Workspaces.FirstOrDefault(workspace =>
                workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

            return entry != null && entry.TemplateId != 0;
        }
    }

    /// <summary>
    /// Builds a fresh copy of the template's content that carries the current workspace's ID, for
    /// restoring it in an editor. Nothing is saved. Throws when nothing is current, when the
    /// workspace is user-created, or when its template asset is no longer found.
    /// </summary>
    public WorkspaceConfig CreateCurrentWorkspaceTemplateDraft()
    {
        if (CurrentWorkspace == null)
            throw new Exception("There is no current workspace to restore.");

        var currentEntry = Index.Workspaces.FirstOrDefault(workspace =>
            workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

        if (currentEntry == null || currentEntry.TemplateId == 0)
            throw new Exception("The current workspace was not created from a template.");

        var template = GetIncludedWorkspaceTemplate(currentEntry.TemplateId)
            ?? throw new Exception(
                $"Workspace template '{currentEntry.TemplateId}' is not available.");

        return CreateWorkspaceFromTemplate(currentEntry, template);
    }

    /// <summary>
    /// Compares the draft with the pristine template through the ID-blind hashes, so true means the
    /// draft differs from what a restore would produce. Any missing piece returns false instead of
    /// throwing.
    /// </summary>
    public bool HasWorkspaceTemplateDraftChanges(WorkspaceConfig draftWorkspace)
    {
        if (draftWorkspace == null || CurrentWorkspace == null)
            return false;

        var currentEntry = Index.Workspaces.FirstOrDefault(workspace =>
            workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

        if (currentEntry == null || currentEntry.TemplateId == 0)
            return false;

        var template = GetIncludedWorkspaceTemplate(currentEntry.TemplateId);
        if (template == null)
            return false;

        var templateWorkspace = CreateWorkspaceFromTemplate(currentEntry, template);
        return GetWorkspaceTemplateHash(draftWorkspace)
            != GetWorkspaceTemplateHash(templateWorkspace);
    }

    /// <summary>
    /// Compares the full serialized JSON of draft and current workspace ordinally, so any
    /// difference in values or list order counts as a change. A draft for another workspace returns
    /// false rather than throwing.
    /// </summary>
    public bool HasWorkspaceDraftChanges(WorkspaceConfig draftWorkspace)
    {
        if (draftWorkspace == null || CurrentWorkspace == null)
            return false;

        if (draftWorkspace.WorkspaceId != CurrentWorkspace.WorkspaceId)
            return false;

        string currentJson =
            JsonSerializer.Serialize(CurrentWorkspace, jsonOptions);
        string draftJson =
            JsonSerializer.Serialize(draftWorkspace, jsonOptions);

        return !string.Equals(
            currentJson,
            draftJson,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Commits a draft as the current workspace. The draft is cloned, so the caller's object stays
    /// separate from CurrentWorkspace. For template-based entries, restoreTemplate first resets the
    /// stored version, hash and routing to the template's. The customized flag is then set from the
    /// applied content. The workspace and index are saved, the dropdown redrawn, and
    /// WorkspaceChanged raised.
    /// </summary>
    public void ApplyWorkspaceDraft(WorkspaceConfig draftWorkspace, bool restoreTemplate)
    {
        if (draftWorkspace == null)
            throw new ArgumentNullException(nameof(draftWorkspace));
        if (CurrentWorkspace == null)
            throw new Exception("There is no current workspace to update.");
        if (draftWorkspace.WorkspaceId != CurrentWorkspace.WorkspaceId)
            throw new Exception("The workspace draft does not match the current workspace.");

        var entry = Index.Workspaces.FirstOrDefault(workspace =>
            workspace.WorkspaceId == draftWorkspace.WorkspaceId);
        if (entry == null)
            throw new Exception($"Workspace '{draftWorkspace.WorkspaceId}' is not registered.");

        var appliedWorkspace = CloneWorkspace(draftWorkspace);
        appliedWorkspace.SchemaVersion = CurrentSchemaVersion;

        if (entry.TemplateId != 0)
        {
            if (restoreTemplate)
            {
                var template = GetIncludedWorkspaceTemplate(entry.TemplateId)
                    ?? throw new Exception(
                        $"Workspace template '{entry.TemplateId}' is not available.");
                var templateWorkspace = CreateWorkspaceFromTemplate(entry, template);

                entry.TemplateVersion = template.TemplateVersion;
                entry.TemplateHash = GetWorkspaceTemplateHash(templateWorkspace);
                ApplyTemplateRoutingMetadata(entry, template);
            }

            // An empty stored hash always counts as customized. For example, restoring a template
            // without further edits makes both hashes equal, so IsCustomized becomes false and
            // later template versions apply again during sync.
            entry.IsCustomized = string.IsNullOrWhiteSpace(entry.TemplateHash)
                || GetWorkspaceTemplateHash(appliedWorkspace) != entry.TemplateHash;
        }

        entry.Title = appliedWorkspace.Title;
        CurrentWorkspace = appliedWorkspace;
        SaveWorkspace(CurrentWorkspace);
        SaveIndex(Index);
        PopulateDisplayDropdown();
        WorkspaceChanged?.Invoke(CurrentWorkspace);
    }

    /// <summary>
    /// Deep copy by a JSON round trip with the shared options. Only data the serializer writes
    /// survives into the copy.
    /// </summary>
    private WorkspaceConfig CloneWorkspace(WorkspaceConfig workspace)
    {
        string workspaceJson = JsonSerializer.Serialize(workspace, jsonOptions);
        return JsonSerializer.Deserialize<WorkspaceConfig>(workspaceJson, jsonOptions)
            ?? throw new Exception($"Unable to clone workspace '{workspace.WorkspaceId}'.");
    }

    /// <summary>
    /// Writes the positions and sizes resolved by the grid back into item layouts. In Auto mode
    /// every item takes both. In Manual mode an item takes its position only while NeedsPlacement
    /// is set, and its size only when AutoSize is set. Clearing NeedsPlacement after the first
    /// capture keeps a manually placed item where it landed. The file is written only when some
    /// value actually changed, so repeated layout passes with the same result cause no disk writes.
    /// </summary>
    public void CaptureResolvedLayout(IReadOnlyList<WorkspaceGridPlacement> placements)
    {
        if (CurrentWorkspace == null)
            return;

        bool automaticLayout =
            CurrentWorkspace.DisplaySettings.LayoutMode == WorkspaceLayoutMode.Auto;
        bool changed = false;

        foreach (var placement in placements)
        {
            var layout = placement.Item.ItemConfig.Layout;
            if (automaticLayout || layout.NeedsPlacement)
            {
                if (layout.Column != placement.Column)
                {
                    layout.Column = placement.Column;
                    changed = true;
                }

                // Float fields are compared with Mathf.Approximately so rounding noise does not
                // count as a change.
                if (!Mathf.Approximately(layout.ColumnOffset, placement.ColumnOffset))
                {
                    layout.ColumnOffset = placement.ColumnOffset;
                    changed = true;
                }

                if (layout.Row != placement.Row)
                {
                    layout.Row = placement.Row;
                    changed = true;
                }
            }

            if (automaticLayout || layout.AutoSize)
            {
                if (!Mathf.Approximately(layout.ColumnSpan, placement.ColumnSpan))
                {
                    layout.ColumnSpan = placement.ColumnSpan;
                    changed = true;
                }

                if (layout.RowSpan != placement.RowSpan)
                {
                    layout.RowSpan = placement.RowSpan;
                    changed = true;
                }
            }

            // This flag is cleared for every captured item, in either mode, once it has gone
            // through one capture.
            if (layout.NeedsPlacement)
            {
                layout.NeedsPlacement = false;
                changed = true;
            }
        }

        if (changed)
            SaveWorkspace(CurrentWorkspace);
    }

    /// <summary>
    /// The file name comes from the workspace ID through GetWorkspacePath, which throws for a
    /// non-GUID ID before anything is written.
    /// </summary>
    public void SaveWorkspace(WorkspaceConfig workspace)
    {
        Directory.CreateDirectory(WorkspacesFolder);
        string workspacePath = GetWorkspacePath(workspace.WorkspaceId);
        string workspaceJson = JsonSerializer.Serialize(workspace, jsonOptions);
        File.WriteAllText(workspacePath, workspaceJson);
    }

    /// <summary>
    /// Parsing and reformatting with the "D" format maps every GUID spelling the parser accepts,
    /// such as braced or dash-less, to one lowercase dashed file name. ID text that is not a GUID
    /// can never become part of the path.
    /// </summary>
    private string GetWorkspacePath(string workspaceId)
    {
        if (!Guid.TryParse(workspaceId, out Guid validWorkspaceId))
            throw new Exception($"Invalid workspace ID '{workspaceId}'.");

        return Path.Combine(WorkspacesFolder, $"{validWorkspaceId:D}.json");
    }

    /// <summary>
    /// Reloads the workspace from disk rather than reusing an in-memory copy, then raises
    /// WorkspaceChanged. It checks only that the entry is registered. Profile visibility, access
    /// rights and the dropdown are left to callers.
    /// </summary>
    public void SelectWorkspace(string workspaceId)
    {
        var entry = Index.Workspaces.FirstOrDefault(candidate => candidate.WorkspaceId == workspaceId);
        if (entry == null)
            throw new Exception($"Workspace '{workspaceId}' is not registered.");

        CurrentWorkspace = LoadWorkspace(workspaceId);
        WorkspaceChanged?.Invoke(CurrentWorkspace);
    }
    /// <summary>
    /// Looks up a built-in workspace by template ID among the current profile's entries only.
    /// Returns false with a warning when it is hidden or inaccessible.
    /// </summary>
    public bool OpenIncludedWorkspace(int templateId)
    {
        var entry = profileWorkspaces.FirstOrDefault(workspace =>
            workspace.TemplateId == templateId);

        if (entry == null || !CanAccessWorkspace(entry))
        {
            Debug.LogWarning(
                $"WorkspaceMGR: Included template '{templateId}' is not available for the current profile.",
                this);
            return false;
        }

        SelectWorkspace(entry.WorkspaceId);
        PopulateDisplayDropdown();
        return true;
    }
    /// <summary>
    /// Template-based workspaces are always accessible. User-created ones need the membership data
    /// loaded and permission to create custom displays, so they become unavailable again if that
    /// permission is lost.
    /// </summary>
    private bool CanAccessWorkspace(WorkspaceIndexEntry entry)
    {
        if (entry == null)
            return false;

        if (entry.TemplateId != 0)
            return true;

        var membershipMGR = ScriptMGR.Instance.membershipMGR;
        return membershipMGR.IsLoaded && membershipMGR.CanCreateCustomDisplays;
    }
    /// <summary>
    /// Records the entry as the last workspace of a section only when its open preference is one of
    /// the Remember values. The index is saved only when the remembered ID actually changes.
    /// </summary>
    private void PersistSelectedWorkspace(WorkspaceIndexEntry entry)
    {
        if (!TryGetRememberedSection(entry.OpenPreference, out var section))
            return;

        var state = GetOrCreateSectionState(section);
        if (state.LastWorkspaceId == entry.WorkspaceId)
            return;

        state.LastWorkspaceId = entry.WorkspaceId;
        SaveIndex(Index);
    }

    /// <summary>
    /// Turns the item's stored dictionary into T by serializing it and reading it back. Null or
    /// empty settings, or a JSON null result, yield the caller's default. Properties absent from
    /// the stored JSON keep the values T's constructor gives them.
    /// </summary>
    public T GetItemSettings<T>(WorkspaceItemConfig item, T defaultSettings) where T : class
    {
        if (item.Settings == null || item.Settings.Count == 0)
            return defaultSettings;

        string settingsJson = JsonSerializer.Serialize(item.Settings, jsonOptions);
        var settings = JsonSerializer.Deserialize<T>(settingsJson, jsonOptions);
        return settings ?? defaultSettings;
    }

    /// <summary>
    /// Stores settings as a dictionary of JSON elements, so item configs need no knowledge of
    /// widget-specific types. Ownership is checked by ItemId, but only CurrentWorkspace is written.
    /// The change is therefore persisted only when item is the same object held in
    /// CurrentWorkspace.Items. Identical serialized settings skip the write.
    /// </summary>
    public void SaveItemSettings<T>(WorkspaceItemConfig item, T settings) where T : class
    {
        bool belongsToCurrentWorkspace = CurrentWorkspace.Items.Any(currentItem =>
            currentItem.ItemId == item.ItemId);

        if (!belongsToCurrentWorkspace)
            throw new Exception($"Workspace item '{item.ItemId}' does not belong to the current workspace.");

        string newSettingsJson = JsonSerializer.Serialize(settings, jsonOptions);
        string oldSettingsJson = JsonSerializer.Serialize(item.Settings, jsonOptions);

        if (newSettingsJson == oldSettingsJson)
            return;

        item.Settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            newSettingsJson,
            jsonOptions) ?? new Dictionary<string, JsonElement>();

        SaveWorkspace(CurrentWorkspace);
    }

    /// <summary>
    /// Rebuilds the visible list from the index minus the exclusions stored for the current account
    /// and profile, matched case-insensitively. The list is cleared first, so every false return
    /// leaves it empty. That happens with no index, no loaded account, no current profile, or a
    /// failed exclusion query.
    /// </summary>
    public bool RefreshProfileWorkspaceList()
    {
        profileWorkspaces.Clear();

        if (Index == null)
            return false;

        var accountMGR = ScriptMGR.Instance.accountMGR;
        var currentProfile = ScriptMGR.Instance.profileMGR.CurrentProfile;

        if (!accountMGR.IsAccountLoaded || currentProfile == null)
            return false;

        if (!ScriptMGR.Instance.userDatabaseMGR.TryQueryProfileWorkspaceExclusions(
                accountMGR.FirstStrikeUserID,
                currentProfile.ProfileID,
                out var excludedWorkspaceIds))
        {
            Debug.LogWarning(ScriptMGR.Instance.userDatabaseMGR.LastError, this);
            return false;
        }

        var excludedSet = new HashSet<string>(
            excludedWorkspaceIds,
            StringComparer.OrdinalIgnoreCase);

        foreach (var workspace in Index.Workspaces)
        {
            if (!excludedSet.Contains(workspace.WorkspaceId))
                profileWorkspaces.Add(workspace);
        }
        return true;
    }

    /// <summary>
    /// Rebuilds the dropdown options from profileWorkspaces in order. The control is disabled when
    /// the list is empty or when the current workspace is not in it, because no option could then
    /// show it. SetValueWithoutNotify moves the selection without raising onValueChanged, so
    /// redrawing never calls SelectDisplay again.
    /// </summary>
    private void PopulateDisplayDropdown()
    {
        displayDropdown.ClearOptions();

        foreach (var workspace in profileWorkspaces)
        {
            displayDropdown.options.Add(
                new TMP_Dropdown.OptionData(workspace.Title));
        }

        if (profileWorkspaces.Count == 0)
        {
            displayDropdown.interactable = false;
            displayDropdown.RefreshShownValue();
            return;
        }

        int selectedIndex = profileWorkspaces.FindIndex(workspace =>
            CurrentWorkspace != null && workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

        displayDropdown.interactable = selectedIndex >= 0;

        if (selectedIndex >= 0)
        {
            displayDropdown.SetValueWithoutNotify(selectedIndex);
        }

        displayDropdown.RefreshShownValue();
    }
    /// <summary>
    /// Dropdown callback. The index addresses profileWorkspaces, and out-of-range values are
    /// ignored. For an inaccessible entry, the dropdown snaps back to the current workspace, and
    /// the gold display canvas opens only once membership data has loaded. A successful choice may
    /// also become the remembered workspace of its section.
    /// </summary>
    public void SelectDisplay(int selectedIndex)
    {
        if (selectedIndex < 0 || selectedIndex >= profileWorkspaces.Count)
            return;

        var selectedWorkspace = profileWorkspaces[selectedIndex];
        if (!CanAccessWorkspace(selectedWorkspace))
        {
            PopulateDisplayDropdown();
            if (ScriptMGR.Instance.membershipMGR.IsLoaded)
            {
                ScriptMGR.Instance.canvasMGR.NextCanvas(
                    ScriptMGR.Instance.canvasMGR.goldDisplayCanvas);
            }
            return;
        }
        SelectWorkspace(selectedWorkspace.WorkspaceId);
        PersistSelectedWorkspace(selectedWorkspace);
    }

    /// <summary>
    /// Creates and selects a new user workspace, with TemplateId 0 and preferred section
    /// MatchHistory. A blank title becomes "Custom Display N", and the counter is raised until no
    /// existing title matches, ignoring case under the current culture. For example, with the
    /// counter at 3 and a "custom display 3" present, the title becomes "Custom Display 4" and the
    /// counter ends at 5. The counter reaches disk with the index save below.
    /// </summary>
    public WorkspaceConfig CreateWorkspace(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            do
             {
                title = $"Custom Display {Index.NextCustomDisplayNumber}";
                Index.NextCustomDisplayNumber++;

            } while (Index.Workspaces.Any(workspace =>
                string.Equals(workspace.Title, title, StringComparison.CurrentCultureIgnoreCase)));

        }

        var workspace = new WorkspaceConfig
        {
            SchemaVersion = CurrentSchemaVersion,
            WorkspaceId = Guid.NewGuid().ToString(),
            Title = title
        };

        var entry = new WorkspaceIndexEntry()
        {
            WorkspaceId = workspace.WorkspaceId,
            Title = workspace.Title,
            PreferredSection = WorkspaceSection.MatchHistory
        };

        Index.Workspaces.Add(entry);
        // The file is written before the index lists it, and SelectWorkspace reloads it through
        // LoadWorkspace, which fills any null display settings.
        SaveWorkspace(workspace);
        SaveIndex(Index);
        RefreshProfileWorkspaceList();
        SelectWorkspace(workspace.WorkspaceId);
        PopulateDisplayDropdown();

        return workspace;
    }

    /// <summary>
    /// Deletes a user-created workspace. Template-based ones throw. The fallback section is read
    /// from the entry's open preference before removal and defaults to Collections. Section states
    /// pointing at the workspace are cleared, and the index is saved before the file is deleted. If
    /// the deleted workspace was current, the replacement is that section's default, then any
    /// workspace preferring that section, then any accessible one. If none exists, it throws.
    /// </summary>
    public void DeleteWorkspace(string workspaceId)
    {
        var entry = Index.Workspaces.FirstOrDefault(workspace => workspace.WorkspaceId == workspaceId);
        if (entry == null)
            throw new Exception($"Workspace '{workspaceId}' is not registered.");

        if (entry.TemplateId != 0)
            throw new Exception($"Default workspace '{entry.Title}' cannot be deleted.");

        // CurrentWorkspace must be non-null here, since it is dereferenced unconditionally.
        bool deletingCurrentWorkspace = CurrentWorkspace.WorkspaceId == workspaceId;
        var fallbackSection = TryGetOpenPreferenceSection(entry.OpenPreference, out var deletedSection)
            ? deletedSection
            : WorkspaceSection.Collections;

        Index.Workspaces.Remove(entry);

        foreach (var remembered in Index.SectionStates.Where(state => state.LastWorkspaceId == workspaceId))
            remembered.LastWorkspaceId = "";

        SaveIndex(Index);
        DeleteWorkspaceFile(workspaceId);

        if (!RefreshProfileWorkspaceList())
            throw new Exception("Unable to refresh profile workspaces after deleting a display.");

        if (deletingCurrentWorkspace)
        {
            var fallbackWorkspace =
                profileWorkspaces.FirstOrDefault(workspace =>
                    workspace.IsSectionDefault
                    && workspace.PreferredSection == fallbackSection
                    && CanAccessWorkspace(workspace))
                ?? profileWorkspaces.FirstOrDefault(workspace =>
                    workspace.PreferredSection == fallbackSection
                    && CanAccessWorkspace(workspace))
                ?? profileWorkspaces.FirstOrDefault(CanAccessWorkspace);

            if (fallbackWorkspace == null)
                throw new Exception("No accessible workspace is available after deleting the current display.");

            SelectWorkspace(fallbackWorkspace.WorkspaceId);
        }

        PopulateDisplayDropdown();
    }

    /// <summary>
    /// A workspace file that is already missing is ignored.
    /// </summary>
    private void DeleteWorkspaceFile(string workspaceId)
    {
        string workspacePath = GetWorkspacePath(workspaceId);
        if (File.Exists(workspacePath))
            File.Delete(workspacePath);
    }

    /// <summary>
    /// UI entry point for a new display. It does nothing until membership data has loaded, and
    /// without permission it opens the gold display canvas instead. The new workspace becomes
    /// remembered for a section only if its entry's open preference is a Remember value.
    /// </summary>
    public void CreateDisplay()
    {
        var membershipMGR = ScriptMGR.Instance.membershipMGR;
        if (!membershipMGR.IsLoaded)
            return;

        if (!membershipMGR.CanCreateCustomDisplays)
        {
            ScriptMGR.Instance.canvasMGR.NextCanvas(
                ScriptMGR.Instance.canvasMGR.goldDisplayCanvas);
            return;
        }

        var workspace = CreateWorkspace("");
        var entry = Index.Workspaces.First(candidate =>
            candidate.WorkspaceId == workspace.WorkspaceId);
        PersistSelectedWorkspace(entry);
    }
    /// <summary>
    /// Ignored for template-based or unregistered workspaces. After deletion, the data canvas is
    /// shown.
    /// </summary>
    public void RemoveCurrentDisplay()
    {
        var entry = Index.Workspaces.FirstOrDefault(workspace =>
            workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

        if (entry == null
            || entry.TemplateId != 0)
        {
            return;
        }

        DeleteWorkspace(CurrentWorkspace.WorkspaceId);
        ScriptMGR.Instance.canvasMGR.NextCanvas(
            ScriptMGR.Instance.canvasMGR.dataCanvas);
    }

    /// <summary>
    /// Adds a widget with an empty default layout to the current workspace, then saves and notifies
    /// through CommitWidgetAddition.
    /// </summary>
    public WorkspaceItemConfig AddWidget(string contentType)
    {
        var item = AddWidget(CurrentWorkspace, contentType);
        CommitWidgetAddition();
        return item;
    }

    /// <summary>
    /// Only adds the item to the given workspace, which may be a draft, and saves nothing. In
    /// Manual layout mode the item is flagged so the next CaptureResolvedLayout assigns its
    /// position.
    /// </summary>
    public WorkspaceItemConfig AddWidget(WorkspaceConfig workspace, string contentType)
    {
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));
        if (string.IsNullOrWhiteSpace(contentType))
            throw new Exception("A widget content type is required.");

        var item = new WorkspaceItemConfig
        {
            ItemId = Guid.NewGuid().ToString(),
            ContentType = contentType,
            Layout = new WorkspaceItemLayoutConfig
            {
                NeedsPlacement = NewWidgetNeedsPlacement(workspace)
            }
        };

        workspace.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Removes the widget by ID from the current workspace, saves, and notifies. An unknown ID
    /// throws before anything changes.
    /// </summary>
    public void DeleteWidget(string itemId)
    {
        var item = CurrentWorkspace.Items.FirstOrDefault(candidate => candidate.ItemId == itemId);
        if (item == null)
            throw new Exception($"Widget '{itemId}' does not belong to the current workspace.");

        CurrentWorkspace.Items.Remove(item);

        SaveWorkspace(CurrentWorkspace);
        WorkspaceChanged?.Invoke(CurrentWorkspace);
    }

    /// <summary>
    /// Guarded by Application.isPlaying because it can be called outside Play Mode, where no
    /// workspace is loaded.
    /// </summary>
    public void AddCardWidget()
    {
        if (!Application.isPlaying || CurrentWorkspace == null)
        {
            Debug.LogWarning("WorkspaceMGR: Enter Play Mode and select a workspace before adding a card widget.");
            return;
        }

        AddCardWidget(CurrentWorkspace);
        CommitWidgetAddition();
    }

    /// <summary>
    /// Fixed size of 3 columns by 8 rows. With AutoSize false, CaptureResolvedLayout in Manual mode
    /// never overwrites that size.
    /// </summary>
    public WorkspaceItemConfig AddCardWidget(WorkspaceConfig workspace)
    {
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));

        var item = new WorkspaceItemConfig
        {
            ItemId = Guid.NewGuid().ToString(),
            ContentType = CardContentType,
            Layout = new WorkspaceItemLayoutConfig
            {
                AutoSize = false,
                ColumnSpan = 3,
                RowSpan = 8,
                NeedsPlacement = NewWidgetNeedsPlacement(workspace)
            }
        };

        workspace.Items.Add(item);
        return item;
    }

    public void AddCardSearchWidget()
    {
        if (!Application.isPlaying || CurrentWorkspace == null)
        {
            Debug.LogWarning("WorkspaceMGR: Enter Play Mode and select a workspace before adding a card search widget.");
            return;
        }

        AddCardSearchWidget(CurrentWorkspace);
        CommitWidgetAddition();
    }

    /// <summary>
    /// Fixed size of 4 columns by 8 rows, same sizing rules as the card widget.
    /// </summary>
    public WorkspaceItemConfig AddCardSearchWidget(WorkspaceConfig workspace)
    {
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));

        var item = new WorkspaceItemConfig
        {
            ItemId = Guid.NewGuid().ToString(),
            ContentType = CardSearchContentType,
            Layout = new WorkspaceItemLayoutConfig
            {
                AutoSize = false,
                ColumnSpan = 4,
                RowSpan = 8,
                NeedsPlacement = NewWidgetNeedsPlacement(workspace)
            }
        };

        workspace.Items.Add(item);
        return item;
    }

    public void AddCardInfoWidget()
    {
        if (!Application.isPlaying || CurrentWorkspace == null)
        {
            Debug.LogWarning("WorkspaceMGR: Enter Play Mode and select a workspace before adding a Card Info widget.");
            return;
        }

        AddCardInfoWidget(CurrentWorkspace);
        CommitWidgetAddition();
    }

    /// <summary>
    /// Fixed size of 5 columns by 8 rows, same sizing rules as the card widget.
    /// </summary>
    public WorkspaceItemConfig AddCardInfoWidget(WorkspaceConfig workspace)
    {
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));

        var item = new WorkspaceItemConfig
        {
            ItemId = Guid.NewGuid().ToString(),
            ContentType = CardInfoContentType,
            Layout = new WorkspaceItemLayoutConfig
            {
                AutoSize = false,
                ColumnSpan = 5,
                RowSpan = 8,
                NeedsPlacement = NewWidgetNeedsPlacement(workspace)
            }
        };

        workspace.Items.Add(item);
        return item;
    }

    public void AddMultiCardViewerWidget()
    {
        if (!Application.isPlaying || CurrentWorkspace == null)
        {
            Debug.LogWarning("WorkspaceMGR: Enter Play Mode and select a workspace before adding a multi-card viewer.");
            return;
        }

        AddMultiCardViewerWidget(CurrentWorkspace);
        CommitWidgetAddition();
    }

    /// <summary>
    /// Starts at 12 columns by 12 rows. With AutoSize true, the grid's resolved size replaces this
    /// on the next capture.
    /// </summary>
    public WorkspaceItemConfig AddMultiCardViewerWidget(WorkspaceConfig workspace)
    {
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));

        var item = new WorkspaceItemConfig
        {
            ItemId = Guid.NewGuid().ToString(),
            ContentType = MultiCardViewerContentType,
            Layout = new WorkspaceItemLayoutConfig
            {
                AutoSize = true,
                ColumnSpan = 12,
                RowSpan = 12,
                NeedsPlacement = NewWidgetNeedsPlacement(workspace)
            }
        };

        workspace.Items.Add(item);
        return item;
    }
    /// <summary>
    /// Kept as a name for a data table of the ten most recent matches. It performs the same steps
    /// as AddDataTableWidget.
    /// </summary>
    public void AddMatchListWidget()
    {
        AddDataTableWidget();
    }

    /// <summary>
    /// Applies only to CurrentWorkspace. Widgets added to a draft through the overloads are
    /// committed by ApplyWorkspaceDraft instead.
    /// </summary>
    private void CommitWidgetAddition()
    {
        SaveWorkspace(CurrentWorkspace);
        WorkspaceChanged?.Invoke(CurrentWorkspace);
    }

    /// <summary>
    /// Adds a recent-matches table sized 5 columns by 7 rows to the current workspace, then saves
    /// and notifies.
    /// </summary>
    public void AddDataTableWidget()
    {
        AddDataTableWidget(
            CurrentWorkspace,
            ScriptMGR.Instance.dataTableDefinitionMGR.CreateTenMostRecentMatches(),
            5,
            7);
        CommitWidgetAddition();
    }

    public WorkspaceItemConfig AddDataTableWidget(WorkspaceConfig workspace)
    {
        return AddDataTableWidget(
            workspace,
            ScriptMGR.Instance.dataTableDefinitionMGR.CreateTenMostRecentMatches(),
            5,
            7);
    }

    /// <summary>
    /// Adds a deck table sized 4 columns by 7 rows. Like the match table, it is auto-sized after
    /// placement.
    /// </summary>
    public void AddDeckTableWidget()
    {
        AddDataTableWidget(
            CurrentWorkspace,
            ScriptMGR.Instance.dataTableDefinitionMGR.CreateDeckTable(),
            4,
            7);
        CommitWidgetAddition();
    }

    public WorkspaceItemConfig AddDeckTableWidget(WorkspaceConfig workspace)
    {
        return AddDataTableWidget(
            workspace,
            ScriptMGR.Instance.dataTableDefinitionMGR.CreateDeckTable(),
            4,
            7);
    }

    /// <summary>
    /// Embeds the table definition in the item's settings by serializing a
    /// DataTableWorkspaceSettings and reading it back as a dictionary. That is the same shape
    /// GetItemSettings later turns back into DataTableWorkspaceSettings. The column span is a
    /// float, so fractional starting widths are allowed.
    /// </summary>
    private WorkspaceItemConfig AddDataTableWidget(
        WorkspaceConfig workspace,
        TableDefinition definition,
        float initialColumnSpan,
        int initialRowSpan)
    {
        if (workspace == null)
            throw new ArgumentNullException(nameof(workspace));
        if (definition == null)
            throw new ArgumentNullException(nameof(definition));

        var item = new WorkspaceItemConfig
        {
            ItemId = Guid.NewGuid().ToString(),
            ContentType = DataTableContentType,
            Layout = new WorkspaceItemLayoutConfig
            {
                AutoSize = true,
                ColumnSpan = initialColumnSpan,
                RowSpan = initialRowSpan,
                NeedsPlacement = NewWidgetNeedsPlacement(workspace)
            }
        };

        string settingsJson = JsonSerializer.Serialize(
            new DataTableWorkspaceSettings
            {
                Definition = definition
            },
            jsonOptions);
        item.Settings = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            settingsJson,
            jsonOptions) ?? new Dictionary<string, JsonElement>();
        workspace.Items.Add(item);

        return item;
    }
    /// <summary>
    /// Returns whether any item was renamed, so LoadWorkspace knows to rewrite the file.
    /// </summary>
    private bool MigrateWorkspaceContentTypes(WorkspaceConfig workspace)
    {
        bool changed = false;

        foreach (var item in workspace.Items)
        {
            if (item.ContentType == LegacyMatchListContentType)
            {
                item.ContentType = DataTableContentType;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// In Auto mode every item is repositioned on each capture, so the flag matters only in Manual
    /// mode. The workspace's DisplaySettings must be non-null, which LoadWorkspace guarantees for
    /// loaded workspaces.
    /// </summary>
    private bool NewWidgetNeedsPlacement(WorkspaceConfig workspace)
    {
        return workspace != null
            && workspace.DisplaySettings.LayoutMode == WorkspaceLayoutMode.Manual;
    }

    /// <summary>
    /// Hashes a clone with a blank ID, so a template and its installed copy, which differ only in
    /// ID, hash equal. The result is 64 uppercase hex characters. It depends on the exact
    /// serialized text, including property order and the shared options.
    /// </summary>
    private string GetWorkspaceTemplateHash(WorkspaceConfig workspace)
    {
        var customizationCandidate = CloneWorkspace(workspace);
        customizationCandidate.WorkspaceId = "";
        string candidateJson = JsonSerializer.Serialize(customizationCandidate, jsonOptions);
        byte[] candidateBytes = Encoding.UTF8.GetBytes(candidateJson);

        using SHA256 sha256 = SHA256.Create();
        byte[] hashBytes = sha256.ComputeHash(candidateBytes);
        return BitConverter.ToString(hashBytes).Replace("-", "");
    }

    /// <summary>
    /// Skips user-created entries and entries without a stored hash. Otherwise it reloads the
    /// workspace from disk, so a missing file makes LoadWorkspace throw out of the template sync.
    /// Returns true only when the customized flag actually flips, which tells the caller to save
    /// the index.
    /// </summary>
    private bool RefreshWorkspaceCustomizationState(WorkspaceIndexEntry entry)
    {
        if (entry == null
            || entry.TemplateId == 0
            || string.IsNullOrWhiteSpace(entry.TemplateHash))
        {
            return false;
        }

        var installedWorkspace = LoadWorkspace(entry.WorkspaceId);
        bool isCustomized = GetWorkspaceTemplateHash(installedWorkspace)
            != entry.TemplateHash;
        if (entry.IsCustomized == isCustomized)
            return false;

        entry.IsCustomized = isCustomized;
        return true;
    }

    /// <summary>
    /// Copies the template's section and default flag onto the entry. The boolean tells the sync
    /// loop whether the index needs saving, and ApplyWorkspaceDraft ignores it because it saves
    /// anyway.
    /// </summary>
    private bool ApplyTemplateRoutingMetadata(
        WorkspaceIndexEntry entry,
        WorkspaceTemplateDefinition template)
    {
        bool changed = false;

        if (entry.PreferredSection != template.PreferredSection)
        {
            entry.PreferredSection = template.PreferredSection;
            changed = true;
        }

        if (entry.IsSectionDefault != template.IsSectionDefault)
        {
            entry.IsSectionDefault = template.IsSectionDefault;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Returns the first matching entry in index order, or null when no entry is flagged as that
    /// section's default.
    /// </summary>
    private WorkspaceIndexEntry GetSectionDefaultEntry(WorkspaceSection section)
    {
        return Index.Workspaces.FirstOrDefault(entry =>
            entry.IsSectionDefault && entry.PreferredSection == section);
    }

    /// <summary>
    /// Adds a missing state to the index in memory only. Callers save the index themselves.
    /// </summary>
    private WorkspaceSectionState GetOrCreateSectionState(WorkspaceSection section)
    {
        var state = Index.SectionStates.FirstOrDefault(candidate => candidate.Section == section);
        if (state != null)
            return state;

        state = new WorkspaceSectionState
        {
            Section = section
        };
        Index.SectionStates.Add(state);
        return state;
    }

    /// <summary>
    /// Ensures one section state per WorkspaceSection value. When the index had no states before
    /// this call, it carries the older single DefaultWorkspaceId over into its section's state. It
    /// clears remembered IDs whose workspace is gone. An entry remembered by a section but set to
    /// DoNotOpenAutomatically is given that section's Remember preference, so OpenWorkspaceSection
    /// accepts it.
    /// </summary>
    private void InitializeWorkspaceSectionStates()
    {
        bool originalIndexHadSectionStates = Index.SectionStates.Count > 0;
        bool changed = false;

        foreach (WorkspaceSection section in Enum.GetValues(typeof(WorkspaceSection)))
        {
            if (!Index.SectionStates.Any(state => state.Section == section))
            {
                Index.SectionStates.Add(new WorkspaceSectionState
                {
                    Section = section
                });
                changed = true;
            }
        }

        // States are saved after the first run, so this carry-over happens only once per index.
        if (!originalIndexHadSectionStates && !string.IsNullOrWhiteSpace(Index.DefaultWorkspaceId))
        {
            var migratedWorkspace = Index.Workspaces.FirstOrDefault(entry =>
                entry.WorkspaceId == Index.DefaultWorkspaceId);
            if (migratedWorkspace != null)
            {
                GetOrCreateSectionState(migratedWorkspace.PreferredSection).LastWorkspaceId = migratedWorkspace.WorkspaceId;
                changed = true;
            }
        }

        foreach (var state in Index.SectionStates)
        {
            if (string.IsNullOrWhiteSpace(state.LastWorkspaceId))
                continue;

            var rememberedWorkspace = Index.Workspaces.FirstOrDefault(workspace =>
                workspace.WorkspaceId == state.LastWorkspaceId);
            if (rememberedWorkspace == null)
            {
                state.LastWorkspaceId = "";
                changed = true;
            }
            else if (rememberedWorkspace.OpenPreference == WorkspaceOpenPreference.DoNotOpenAutomatically)
            {
                rememberedWorkspace.OpenPreference = GetRememberPreferenceForSection(state.Section);
                changed = true;
            }
        }

        if (changed)
            SaveIndex(Index);
    }

    /// <summary>
    /// Chooses the workspace for a section in this order. First an accessible, visible entry whose
    /// preference makes it the section's hard default. Next the remembered one, if it is still
    /// valid, visible and accessible. Then the section default flag, then any entry preferring the
    /// section, then any accessible entry. ToolsAndResources has no hard-default preference, so it
    /// always starts from the remembered one.
    /// </summary>
    public void OpenWorkspaceSection(WorkspaceSection section)
    {
        if (Index == null)
        {
            Debug.LogWarning("WorkspaceMGR: Workspaces have not been initialized.", this);
            return;
        }

        var hardDefaultEntry = profileWorkspaces.FirstOrDefault(entry =>
            IsHardDefaultForSection(entry, section) && CanAccessWorkspace(entry));
        var state = GetOrCreateSectionState(section);
        var rememberedEntry = Index.Workspaces.FirstOrDefault(entry =>
            entry.WorkspaceId == state.LastWorkspaceId);
        bool rememberedWorkspaceIsValid =
            rememberedEntry != null
            && (IsRememberedForSection(rememberedEntry, section)
                || IsHardDefaultForSection(rememberedEntry, section));

        // A remembered entry whose preference no longer points at this section is forgotten and
        // saved. One that is merely hidden or inaccessible keeps its state and is skipped below.
        if (rememberedEntry != null && !rememberedWorkspaceIsValid)
        {
            state.LastWorkspaceId = "";
            SaveIndex(Index);
        }

        var targetEntry = hardDefaultEntry;
        if (targetEntry == null && rememberedWorkspaceIsValid)
        {
            targetEntry = profileWorkspaces.FirstOrDefault(entry =>
                entry.WorkspaceId == rememberedEntry.WorkspaceId && CanAccessWorkspace(entry));
        }

        if (targetEntry == null)
        {
            targetEntry = profileWorkspaces.FirstOrDefault(entry =>
                entry.IsSectionDefault && entry.PreferredSection == section
                && CanAccessWorkspace(entry));
        }

        if (targetEntry == null)
        {
            targetEntry = profileWorkspaces.FirstOrDefault(entry =>
                entry.PreferredSection == section && CanAccessWorkspace(entry));
        }

        if (targetEntry == null)
        {
            targetEntry = profileWorkspaces.FirstOrDefault(CanAccessWorkspace);
        }

        if (targetEntry == null)
        {
            Debug.LogWarning(
                $"WorkspaceMGR: No accessible workspaces are available for section '{section}'.",
                this);
            PopulateDisplayDropdown();
            return;
        }
        SelectWorkspace(targetEntry.WorkspaceId);
        PopulateDisplayDropdown();
    }
    /// <summary>
    /// Only the Remember values map to a section. The Collections value set for false results is a
    /// placeholder callers must ignore.
    /// </summary>
    private bool TryGetRememberedSection(
        WorkspaceOpenPreference preference,
        out WorkspaceSection section)
    {
        switch (preference)
        {
            case WorkspaceOpenPreference.RememberMatchHistory:
                section = WorkspaceSection.MatchHistory;
                return true;

            case WorkspaceOpenPreference.RememberCollections:
                section = WorkspaceSection.Collections;
                return true;

            case WorkspaceOpenPreference.RememberToolsAndResources:
                section = WorkspaceSection.ToolsAndResources;
                return true;

            default:
                section = WorkspaceSection.Collections;
                return false;
        }
    }

    /// <summary>
    /// Maps both Default and Remember preferences to their section. ToolsAndResources appears only
    /// through its Remember value.
    /// </summary>
    private bool TryGetOpenPreferenceSection(
        WorkspaceOpenPreference preference,
        out WorkspaceSection section)
    {
        switch (preference)
        {
            case WorkspaceOpenPreference.DefaultMatchHistory:
            case WorkspaceOpenPreference.RememberMatchHistory:
                section = WorkspaceSection.MatchHistory;
                return true;

            case WorkspaceOpenPreference.DefaultCollections:
            case WorkspaceOpenPreference.RememberCollections:
                section = WorkspaceSection.Collections;
                return true;

            case WorkspaceOpenPreference.RememberToolsAndResources:
                section = WorkspaceSection.ToolsAndResources;
                return true;

            default:
                section = WorkspaceSection.Collections;
                return false;
        }
    }

    /// <summary>
    /// Only MatchHistory and Collections have a Default preference, so every other section returns
    /// false.
    /// </summary>
    private bool IsHardDefaultForSection(WorkspaceIndexEntry entry, WorkspaceSection section)
    {
        if (entry == null)
            return false;

        return section switch
        {
            WorkspaceSection.MatchHistory =>
                entry.OpenPreference == WorkspaceOpenPreference.DefaultMatchHistory,
            WorkspaceSection.Collections =>
                entry.OpenPreference == WorkspaceOpenPreference.DefaultCollections,
            _ => false
        };
    }

    private bool IsRememberedForSection(WorkspaceIndexEntry entry, WorkspaceSection section)
    {
        if (entry == null)
            return false;

        return section switch
        {
            WorkspaceSection.MatchHistory =>
                entry.OpenPreference == WorkspaceOpenPreference.RememberMatchHistory,
            WorkspaceSection.Collections =>
                entry.OpenPreference == WorkspaceOpenPreference.RememberCollections,
            WorkspaceSection.ToolsAndResources =>
                entry.OpenPreference == WorkspaceOpenPreference.RememberToolsAndResources,
            _ => false
        };
    }

    /// <summary>
    /// The inverse of TryGetRememberedSection. Sections without a Remember value get
    /// DoNotOpenAutomatically.
    /// </summary>
    private WorkspaceOpenPreference GetRememberPreferenceForSection(WorkspaceSection section)
    {
        return section switch
        {
            WorkspaceSection.MatchHistory => WorkspaceOpenPreference.RememberMatchHistory,
            WorkspaceSection.Collections => WorkspaceOpenPreference.RememberCollections,
            WorkspaceSection.ToolsAndResources => WorkspaceOpenPreference.RememberToolsAndResources,
            _ => WorkspaceOpenPreference.DoNotOpenAutomatically
        };
    }

    /// <summary>
    /// An unselected or unregistered workspace reports DoNotOpenAutomatically.
    /// </summary>
    public WorkspaceOpenPreference GetCurrentWorkspaceOpenPreference()
    {
        if (CurrentWorkspace == null)
            return WorkspaceOpenPreference.DoNotOpenAutomatically;

        var entry = Index.Workspaces.FirstOrDefault(workspace =>
            workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);
        return entry?.OpenPreference ?? WorkspaceOpenPreference.DoNotOpenAutomatically;
    }

    public bool HasCurrentWorkspaceOpenPreferenceChanges(WorkspaceOpenPreference preference)
    {
        return GetCurrentWorkspaceOpenPreference() != preference;
    }

    /// <summary>
    /// Sets the current workspace's open preference and keeps section states consistent. A Default
    /// value is exclusive per section, so any other workspace holding it is demoted to that
    /// section's Remember value. Section states pointing at this workspace are then cleared, except
    /// the one for the section the new preference names. A Remember value also registers the
    /// workspace as that section's last one. For example, switching from RememberMatchHistory to
    /// RememberCollections clears the MatchHistory state and sets the Collections state.
    /// </summary>
    public void ApplyCurrentWorkspaceOpenPreference(WorkspaceOpenPreference preference)
    {
        if (CurrentWorkspace == null)
            throw new Exception("There is no current workspace to update.");

        var currentEntry = Index.Workspaces.FirstOrDefault(workspace =>
            workspace.WorkspaceId == CurrentWorkspace.WorkspaceId);

        if (currentEntry == null)
            throw new Exception($"Workspace '{CurrentWorkspace.WorkspaceId}' is not registered.");

        if (currentEntry.OpenPreference == preference)
            return;

        if (preference == WorkspaceOpenPreference.DefaultMatchHistory)
        {
            foreach (var entry in Index.Workspaces.Where(candidate =>
                candidate.WorkspaceId != currentEntry.WorkspaceId
                && candidate.OpenPreference == WorkspaceOpenPreference.DefaultMatchHistory))
            {
                entry.OpenPreference = WorkspaceOpenPreference.RememberMatchHistory;
            }
        }
        else if (preference == WorkspaceOpenPreference.DefaultCollections)
        {
            foreach (var entry in Index.Workspaces.Where(candidate =>
                candidate.WorkspaceId != currentEntry.WorkspaceId
                && candidate.OpenPreference == WorkspaceOpenPreference.DefaultCollections))
            {
                entry.OpenPreference = WorkspaceOpenPreference.RememberCollections;
            }
        }

        currentEntry.OpenPreference = preference;

        // True for Remember values as well as Default ones, since TryGetOpenPreferenceSection maps
        // both. DoNotOpenAutomatically gives false and clears every state pointing here.
        bool isHardDefault = TryGetOpenPreferenceSection(preference, out var defaultSection);
        foreach (var state in Index.SectionStates.Where(state =>
            state.LastWorkspaceId == currentEntry.WorkspaceId))
        {
            if (!isHardDefault || state.Section != defaultSection)
                state.LastWorkspaceId = "";
        }

        if (TryGetRememberedSection(preference, out var rememberedSection))
            GetOrCreateSectionState(rememberedSection).LastWorkspaceId = currentEntry.WorkspaceId;

        SaveIndex(Index);
    }
    /// <summary>
    /// Parses every template asset again on each call and returns the first whose ID matches,
    /// without the validity checks the sync applies. Assets that fail to parse are logged and
    /// skipped, and null means no match.
    /// </summary>
    private WorkspaceTemplateDefinition GetIncludedWorkspaceTemplate(int templateId)
    {
        var templateFiles = Resources.LoadAll<TextAsset>(WorkspaceTemplatesResourcePath);

        foreach (var templateFile in templateFiles)
        {
            try
            {
                var template = JsonSerializer.Deserialize<WorkspaceTemplateDefinition>(
                    templateFile.text,
                    jsonOptions);

                if (template != null && template.TemplateId == templateId)
                    return template;
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"Unable to load workspace template '{templateFile.name}': {exception.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Returns a clone of the template content stamped with the entry's ID and the current schema
    /// version. Nothing is saved, and the hash and draft comparisons rely on that.
    /// </summary>
    private WorkspaceConfig CreateWorkspaceFromTemplate(
        WorkspaceIndexEntry entry,
        WorkspaceTemplateDefinition template)
    {
        var workspace = CloneWorkspace(template.Workspace);
        workspace.SchemaVersion = CurrentSchemaVersion;
        workspace.WorkspaceId = entry.WorkspaceId;
        return workspace;
    }
}
