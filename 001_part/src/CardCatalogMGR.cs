/*
 * Manages a local SQLite card catalog for a Unity component and answers card lookups and searches
 * from it. InitializeCatalog compares the catalog bundled under the application's Data folder with
 * a working copy in the settings data folder. By schema version, catalog version and hash it
 * installs, recovers, replaces or updates that working copy, and only then sets IsInitialized,
 * which every public reader checks before touching the database. Each reader opens its own
 * read-only connection to ActiveCatalogPath, turns GUID identifiers into the Guid default text
 * form, returns data through out parameters with a bool for success, and catches and logs database
 * exceptions. Search comes in two forms: a filtered, paged SQL search built clause by clause, and
 * a name search over an in-memory index built on first use. Filter menu options are cached the
 * same way, and InitializeCatalog clears the index and every cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using SQLite;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class CardCatalogMGR : MonoBehaviour
{
    /// <summary>
    /// False until InitializeCatalog finishes with a usable working copy; every failure path in
    /// InitializeCatalog leaves it false, and then every Try method below returns false.
    /// </summary>
    public bool IsInitialized { get; private set; }
    /// <summary>
    /// Path of the working copy that all queries open; it is set before any install or check runs,
    /// so it holds a value even when initialization fails.
    /// </summary>
    public string ActiveCatalogPath { get; private set; }

    /// <summary>
    /// Set code compared case-insensitively in TryResolveArenaCatalogID; rows from this set are
    /// dropped when an ArenaID maps to more than one OracleID.
    /// </summary>
    private const string ArenaNewPlayerExperienceSetCode = "ana";
    /// <summary>
    /// The same file name is used for the bundled copy and for the working copy, so the two paths
    /// differ only in their folder.
    /// </summary>
    private const string CatalogFileName = "FirstStrikeCardCatalog.db";
    /// <summary>
    /// Schema check is exact equality in IsSchemaSupported; a catalog with a lower or a higher
    /// schema number is treated as unusable.
    /// </summary>
    private const int SupportedSchemaVersion = 5;

    /// <summary>
    /// Row shape for TryReadArenaMappings; SQLite-net fills these properties by matching the
    /// selected column names, so renaming a property means renaming the column or alias in the
    /// query too.
    /// </summary>
    public class ArenaMappingRecord
    {
        public string CatalogID { get; set; }
        public string OracleID { get; set; }
        public string CardName { get; set; }
        public string LatestVersion { get; set; }
        public string ReleaseDate { get; set; }
        public string SetCode { get; set; }
    }

    /// <summary>
    /// Holds the printing's own image and, through the alias FrontImageURL, the image of face 0;
    /// TryReadFaceImageURLs reuses it and fills only ImageURL.
    /// </summary>
    private class CardImageURLRecord
    {
        public string ImageURL { get; set; }
        public string FrontImageURL { get; set; }
    }

    private class CardFaceImageURLRecord
    {
        public int CardFace { get; set; }
        public string ImageURL { get; set; }
    }

    /// <summary>
    /// Flat row from the AllVersions, LatestVersions and SetInfo join in TryReadCardInfo; printing
    /// fields come from AllVersions, rules text and name come from LatestVersions, and set name and
    /// code come from SetInfo.
    /// </summary>
    private class CardInfoCoreRecord
    {
        public string CatalogID { get; set; }
        public string OracleID { get; set; }
        public int FaceCount { get; set; }
        public string SetID { get; set; }
        public string SetName { get; set; }
        public string SetCode { get; set; }
        public string Rarity { get; set; }
        public string FlavorText { get; set; }
        public string ArtistName { get; set; }
        public string ReleaseDate { get; set; }
        public string Language { get; set; }
        public string Layout { get; set; }
        public string CardName { get; set; }
        public string CastingCost { get; set; }
        public string Colors { get; set; }
        public string ColorConnection { get; set; }
        public string TypeClassification { get; set; }
        public string OfficialText { get; set; }
        public string Power { get; set; }
        public string Toughness { get; set; }
    }

    /// <summary>
    /// Receives the single CatalogID column selected by TryGetPreferredLanguageCatalogID.
    /// </summary>
    private class PreferredLanguageRecord
    {
        public string CatalogID { get; set; }
    }

    /// <summary>
    /// Row from LatestVersions; LatestVersion holds the CatalogID of the newest printing and is
    /// parsed as a GUID in TryGetLatestVersionCatalogID.
    /// </summary>
    public class CardSourceRecord
    {
        public string OracleID { get; set; }
        public string LatestVersion { get; set; }
        public string CardName { get; set; }
    }

    public class CardVersionRecord
    {
        public string CatalogID { get; set; }
        public string OracleID { get; set; }
    }

    /// <summary>
    /// One row per other set that printed the same OracleID, as built by TryReadAdditionalSets.
    /// </summary>
    public class CardAdditionalSetRecord
    {
        public string CatalogID { get; set; }
        public string SetID { get; set; }
        public string SetCode { get; set; }
        public string SetName { get; set; }
        public string ReleaseDate { get; set; }
    }

    /// <summary>
    /// Filter input for the paged TrySearchCards overload; a null list means the filter is unused,
    /// while an empty list makes the search return no matches.
    /// </summary>
    public sealed class CardSearchQuery
    {
        public string CardName { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// When non-null this replaces Color entirely; entries must be W, U, B, R, G or C after
        /// trimming and upper-casing, or the search fails.
        /// </summary>
        public List<string> IncludedColors { get; set; }
        /// <summary>
        /// Chooses AND instead of OR between the IncludedColors clauses; MatchAllCardTypes and
        /// MatchAllKeywords do the same for their lists.
        /// </summary>
        public bool MatchAllColors { get; set; }
        public string SetID { get; set; }
        public string Rarity { get; set; }
        public List<string> IncludedRarities { get; set; }
        public List<string> IncludedCardTypes { get; set; }
        public bool MatchAllCardTypes { get; set; }
        public List<string> IncludedKeywords { get; set; }
        public bool MatchAllKeywords { get; set; }
        public string LegalFormat { get; set; }
        public List<string> IncludedSetTypes { get; set; }
        /// <summary>
        /// Must be at least 1, as must PageSize; otherwise TrySearchCards returns false before
        /// querying.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }

    public sealed class CardSearchSetOption
    {
        public string SetID { get; set; }
        public string SetCode { get; set; }
        public string SetName { get; set; }
        public string SetType { get; set; }
    }

    /// <summary>
    /// One card type menu entry; Categories is split from a pipe-separated column in
    /// TryReadSearchCardTypeOptions.
    /// </summary>
    public sealed class CardSearchTypeOption
    {
        public string Keyword { get; set; }
        public List<string> Categories { get; set; } = new();
    }

    private sealed class CardSearchTypeMenuRecord
    {
        public string OptionKey { get; set; }
        /// <summary>
        /// Raw pipe-separated category list, for example "A|B" becomes two entries; null or empty
        /// gives an empty list.
        /// </summary>
        public string Categories { get; set; }
    }

    /// <summary>
    /// Shared row shape for both search paths; the index query aliases LatestVersion as CatalogID
    /// to fit it.
    /// </summary>
    private class CardSearchRecord
    {
        public string OracleID { get; set; }
        public string CatalogID { get; set; }
        public string CardName { get; set; }
        public string Colors { get; set; }
    }

    /// <summary>
    /// Immutable entry of the in-memory name index; NormalizedName is what TrySearchCards(string,
    /// int, ...) matches against, while CardName is kept as stored for display.
    /// </summary>
    private sealed class CardSearchIndexEntry
    {
        public string OracleID { get; }
        public string CatalogID { get; }
        public string CardName { get; }
        public string Colors { get; }
        public string NormalizedName { get; }

        public CardSearchIndexEntry(
            string oracleID,
            string catalogID,
            string cardName,
            string colors,
            string normalizedName)
        {
            OracleID = oracleID;
            CatalogID = catalogID;
            CardName = cardName;
            // Null colors are stored as empty so results built from the index never carry a null
            // color string.
            Colors = colors ?? string.Empty;
            NormalizedName = normalizedName;
        }
    }

    /// <summary>
    /// Null means the name index has not been built yet; TryBuildCardSearchIndex fills it once and
    /// InitializeCatalog resets it to null.
    /// </summary>
    private List<CardSearchIndexEntry> cardSearchIndex;
    /// <summary>
    /// Each cache below is null until its Try method first succeeds; the card type pair and the
    /// set, format and rarity trio are each only used when all members are non-null.
    /// </summary>
    private List<CardSearchSetOption> cachedSearchSets;
    private List<CardSearchTypeOption> cachedSearchCardTypeKeywords;
    private List<string> cachedSearchCardTypeCategories;
    private List<string> cachedSearchFormats;
    private List<string> cachedSearchKeywords;
    private List<string> cachedSearchRarities;

    /// <summary>
    /// Full start-up: sets up the catalog, then warms the option caches so the first search screen
    /// does not query the database; the results are discarded because only the cache fill matters
    /// here.
    /// </summary>
    public void Initialize()
    {
        InitializeCatalog();

        if (!IsInitialized)
        {
            return;
        }

        // Runs only after a successful InitializeCatalog, since each of these readers returns
        // false without loading anything while IsInitialized is false.
        TryReadSearchFilterOptions(out _, out _);
        TryReadSearchCardTypeOptions(out _, out _);
        TryReadSearchKeywordOptions(out _);
    }

    /// <summary>
    /// Decides which catalog file the reader methods will use, and may copy the bundled file over
    /// the working copy; calling it again discards all caches so stale data from a replaced file is
    /// not served.
    /// </summary>
    public void InitializeCatalog()
    {
        cardSearchIndex = null;
        cachedSearchCardTypeCategories = null;
        cachedSearchCardTypeKeywords = null;
        cachedSearchSets = null;
        cachedSearchFormats = null;
        cachedSearchKeywords = null;
        cachedSearchRarities = null;
        IsInitialized = false;
        // The bundled catalog sits in a Data folder beside the folder named by
        // Application.dataPath, so the parent of that folder is taken as the application root.
        string applicationRoot = Directory.GetParent(Application.dataPath)?.FullName;

        if (string.IsNullOrWhiteSpace(applicationRoot))
        {
            Debug.LogError("CardCatalogMGR: Unable to determine application root.");
            return;
        }

        string bundledCatalogPath = Path.Combine(
            applicationRoot,
            "Data",
            CatalogFileName);

        ActiveCatalogPath = Path.Combine(
            SettingsStore.DefaultDataPath,
            CatalogFileName);

        // The target folder must exist before File.Copy or File.Move can place the working copy
        // there.
        Directory.CreateDirectory(SettingsStore.DefaultDataPath);
        bool hasBundledCatalog = File.Exists(bundledCatalogPath);

        // First run: with no working copy, the bundled catalog must exist, be readable and have
        // the supported schema before it is installed.
        if (!File.Exists(ActiveCatalogPath))
        {
            if (!hasBundledCatalog)
            {
                Debug.LogError($"CardCatalogMGR: No bundled or active catalog found. Bundled path: {bundledCatalogPath}");
                return;
            }

            CatalogInfoRecord bundledInfo;

            if (!TryReadCatalogInfo(bundledCatalogPath, out bundledInfo))
            {
                Debug.LogError("CardCatalogMGR: Bundled catalog is invalid.");
                return;
            }

            if (!IsSchemaSupported(bundledInfo.SchemaVersion))
            {
                Debug.LogError($"CardCatalogMGR: Bundled catalog schema {bundledInfo.SchemaVersion} is unsupported. Supported schema: {SupportedSchemaVersion}.");
                return;
            }

            if (!TryCopyCatalog(bundledCatalogPath, ActiveCatalogPath))
            {
                return;
            }

            IsInitialized = true;
            Debug.Log($"CardCatalogMGR: Installed bundled catalog version {bundledInfo.CatalogVersion}.");
            return;
        }

        CatalogInfoRecord activeInfo;

        // A working copy whose CatalogInfo row cannot be read is replaced from a readable bundled
        // copy with the supported schema; otherwise initialization fails.
        if (!TryReadCatalogInfo(ActiveCatalogPath, out activeInfo))
        {
            CatalogInfoRecord recoveredBundledInfo;

            if (!hasBundledCatalog || !TryReadCatalogInfo(bundledCatalogPath, out recoveredBundledInfo))
            {
                Debug.LogError("CardCatalogMGR: Active catalog is invalid and no valid bundled catalog is available.");
                return;
            }

            if (!IsSchemaSupported(recoveredBundledInfo.SchemaVersion))
            {
                Debug.LogError($"CardCatalogMGR: Recovery catalog schema {recoveredBundledInfo.SchemaVersion} is unsupported. Supported schema: {SupportedSchemaVersion}.");
                return;
            }

            if (!TryCopyCatalog(bundledCatalogPath, ActiveCatalogPath))
            {
                return;
            }

            IsInitialized = true;
            Debug.Log($"CardCatalogMGR: Recovered active catalog using bundled version {recoveredBundledInfo.CatalogVersion}.");
            return;
        }

        // A readable working copy with the wrong schema is replaced only if the bundled copy has
        // the supported schema.
        if (!IsSchemaSupported(activeInfo.SchemaVersion))
        {
            CatalogInfoRecord supportedBundledInfo;

            if (!hasBundledCatalog || !TryReadCatalogInfo(bundledCatalogPath, out supportedBundledInfo))
            {
                Debug.LogError($"CardCatalogMGR: Active catalog schema {activeInfo.SchemaVersion} is unsupported and no compatible bundled catalog is available.");
                return;
            }

            if (!IsSchemaSupported(supportedBundledInfo.SchemaVersion))
            {
                Debug.LogError("CardCatalogMGR: Neither active nor bundled catalog has a supported schema.");
                return;
            }

            if (!TryCopyCatalog(bundledCatalogPath, ActiveCatalogPath))
            {
                return;
            }

            IsInitialized = true;
            Debug.Log($"CardCatalogMGR: Replaced unsupported active catalog with bundled version {supportedBundledInfo.CatalogVersion}.");
            return;
        }

        // From here the working copy is usable, so a missing, unreadable or unsupported bundled
        // copy only produces a warning and the working copy stays in use.
        if (!hasBundledCatalog)
        {
            IsInitialized = true;
            Debug.LogWarning($"CardCatalogMGR: Bundled catalog not found. Using active catalog version {activeInfo.CatalogVersion}.");
            return;
        }

        CatalogInfoRecord bundledInfoForComparison;

        if (!TryReadCatalogInfo(bundledCatalogPath, out bundledInfoForComparison))
        {
            IsInitialized = true;
            Debug.LogWarning($"CardCatalogMGR: Bundled catalog is invalid. Using active catalog version {activeInfo.CatalogVersion}.");
            return;
        }

        if (!IsSchemaSupported(bundledInfoForComparison.SchemaVersion))
        {
            IsInitialized = true;
            Debug.LogWarning($"CardCatalogMGR: Bundled catalog schema {bundledInfoForComparison.SchemaVersion} is unsupported. Using active catalog version {activeInfo.CatalogVersion}.");
            return;
        }

        // A newer bundled catalog replaces the working copy; for example working version 12 and
        // bundled version 14 both on schema 5 leads to a copy and the log reads from 12 to 14.
        if (bundledInfoForComparison.CatalogVersion > activeInfo.CatalogVersion)
        {
            if (!TryCopyCatalog(bundledCatalogPath, ActiveCatalogPath))
            {
                return;
            }

            IsInitialized = true;
            Debug.Log($"CardCatalogMGR: Updated active catalog from version {activeInfo.CatalogVersion} to bundled version {bundledInfoForComparison.CatalogVersion}.");
            return;
        }

        // Same version but a different hash also replaces the working copy; when the bundled
        // version is older, the working copy is kept untouched.
        if (bundledInfoForComparison.CatalogVersion == activeInfo.CatalogVersion &&
            bundledInfoForComparison.CatalogHash != activeInfo.CatalogHash)
        {
            Debug.LogWarning($"CardCatalogMGR: Catalog version {activeInfo.CatalogVersion} has mismatched hashes. Replacing active catalog with bundled copy.");

            if (!TryCopyCatalog(bundledCatalogPath, ActiveCatalogPath))
            {
                return;
            }
        }

        // A failed copy in the hash branch above returns before this line, leaving IsInitialized
        // false.
        IsInitialized = true;
        // On every path reaching here the working copy's version is at least the bundled one, so
        // the larger of the two is the version now in use.
        Debug.Log($"CardCatalogMGR: Active catalog version {Math.Max(activeInfo.CatalogVersion, bundledInfoForComparison.CatalogVersion)} is ready.");
    }

    /// <summary>
    /// Returns every catalog printing linked to an ArenaID, joined with its OracleID, latest card
    /// name, release date and set code; true only when at least one row is found, and zero or
    /// negative IDs are rejected without a query.
    /// </summary>
    public bool TryReadArenaMappings(
        long arenaID,
        out List<ArenaMappingRecord> arenaMappings)
    {
        arenaMappings = new List<ArenaMappingRecord>();

        if (!IsInitialized || arenaID <= 0)
        {
            return false;
        }

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // LEFT JOINs keep an ArenaMap row even when the printing, oracle or set is missing, so
            // OracleID, CardName or SetCode can be null; DISTINCT removes duplicate rows from the
            // joins, and the CatalogID order gives TryResolveArenaCatalogID its starting
            // candidate.
            const string query =
                "SELECT DISTINCT am.CatalogID, av.OracleID, lv.CardName, lv.LatestVersion, av.ReleaseDate, si.SetCode " +
                "FROM ArenaMap AS am " +
                "LEFT JOIN AllVersions AS av ON av.CatalogID = am.CatalogID " +
                "LEFT JOIN LatestVersions AS lv ON lv.OracleID = av.OracleID " +
                "LEFT JOIN SetInfo AS si ON si.SetID = av.SetID " +
                "WHERE am.ArenaID = ? " +
                "ORDER BY am.CatalogID COLLATE NOCASE";

            arenaMappings = connection.Query<ArenaMappingRecord>(
                query,
                arenaID);

            return arenaMappings.Count > 0;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read ArenaID '{arenaID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Reduces an ArenaID to one CatalogID in Guid default text form; all rows must share one
    /// OracleID, possibly after set filtering, and the newest printing among them is chosen.
    /// </summary>
    public bool TryResolveArenaCatalogID(
        long arenaID,
        out string catalogID)
    {
        catalogID = null;

        if (!TryReadArenaMappings(
                arenaID,
                out List<ArenaMappingRecord> mappings))
        {
            return false;
        }

        // TryReadArenaMappings returns false for zero rows, so the list here always has at least
        // one element and index 0 below is valid.
        List<ArenaMappingRecord> selectionMappings = mappings;
        HashSet<string> distinctOracleIDs = new(StringComparer.OrdinalIgnoreCase);

        foreach (ArenaMappingRecord mapping in selectionMappings)
        {
            // Any row with a missing or non-GUID OracleID fails the whole lookup rather than being
            // skipped.
            if (!Guid.TryParse(mapping.OracleID, out _))
            {
                Debug.LogWarning(
                    $"CardCatalogMGR: ArenaID '{arenaID}' has no usable OracleID. The card could not be resolved.");
                return false;
            }

            distinctOracleIDs.Add(mapping.OracleID);
        }

        if (distinctOracleIDs.Count > 1)
        {
            // Example: rows for oracle A in the "ana" set and oracle B in another set leave only
            // B's rows; rows are dropped only when that removes some but not all of them.
            List<ArenaMappingRecord> nonArenaMappings = selectionMappings.FindAll(
                mapping => !string.Equals(
                    mapping.SetCode,
                    ArenaNewPlayerExperienceSetCode,
                    StringComparison.OrdinalIgnoreCase));

            if (nonArenaMappings.Count > 0 &&
                nonArenaMappings.Count < selectionMappings.Count)
            {
                selectionMappings = nonArenaMappings;
                distinctOracleIDs.Clear();

                foreach (ArenaMappingRecord mapping in selectionMappings)
                {
                    distinctOracleIDs.Add(mapping.OracleID);
                }
            }

            // Still more than one OracleID, either because no rows matched the set code or because
            // several remained, means the ArenaID is ambiguous.
            if (distinctOracleIDs.Count > 1)
            {
                Debug.LogWarning(
                    $"CardCatalogMGR: ArenaID '{arenaID}' maps to multiple OracleIDs and could not be resolved.");
                return false;
            }
        }

        // Starts from the first row in CatalogID order and replaces it with any later-dated
        // candidate; dates are compared ordinally as stored text, and string.Compare treats a null
        // date as earlier than any string.
        ArenaMappingRecord selectedMapping = selectionMappings[0];

        for (int index = 1; index < selectionMappings.Count; index++)
        {
            ArenaMappingRecord candidate = selectionMappings[index];
            int releaseDateComparison = string.Compare(
                candidate.ReleaseDate,
                selectedMapping.ReleaseDate,
                StringComparison.Ordinal);

            // Equal-date unresolved candidates use CatalogID as a last deterministic tie-break.
            if (releaseDateComparison > 0 ||
                (releaseDateComparison == 0 &&
                 string.Compare(
                    candidate.CatalogID,
                    selectedMapping.CatalogID,
                    StringComparison.OrdinalIgnoreCase) < 0))
            {
                selectedMapping = candidate;
            }
        }

        // The chosen CatalogID is validated only here, so an invalid ID on a row that loses the
        // date comparison does not block resolution.
        if (!Guid.TryParse(selectedMapping.CatalogID, out Guid parsedCatalogID))
        {
            Debug.LogWarning(
                $"CardCatalogMGR: ArenaID '{arenaID}' has an invalid CatalogID. The card could not be resolved.");
            return false;
        }

        catalogID = parsedCatalogID.ToString();
        return true;
    }

    /// <summary>
    /// Returns one image URL for a printing: its own ImageURL when present, otherwise the image of
    /// face 0; whitespace around the URL is trimmed.
    /// </summary>
    public bool TryReadDefaultImageURL(string catalogID, out string imageURL)
    {
        imageURL = null;

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            return false;
        }

        // Parsing and re-formatting accepts inputs with braces or upper-case hex and binds the
        // Guid default lowercase, hyphenated form.
        catalogID = parsedCatalogID.ToString();

        try
        {
            using SQLiteConnection connection = new(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // The LEFT JOIN with CardFace = 0 keeps the printing row even when it has no faces, in
            // which case FrontImageURL is null.
            const string query =
                "SELECT av.ImageURL, cf.ImageURL AS FrontImageURL " +
                "FROM AllVersions AS av " +
                "LEFT JOIN CardFaces AS cf ON cf.CatalogID = av.CatalogID AND cf.CardFace = 0 " +
                "WHERE av.CatalogID = ? " +
                "LIMIT 1";

            List<CardImageURLRecord> records = connection.Query<CardImageURLRecord>(
                query,
                catalogID);

            if (records.Count == 0)
            {
                return false;
            }

            CardImageURLRecord record = records[0];
            string candidateImageURL = string.IsNullOrWhiteSpace(record.ImageURL)
                ? record.FrontImageURL
                : record.ImageURL;

            if (string.IsNullOrWhiteSpace(candidateImageURL))
            {
                return false;
            }

            imageURL = candidateImageURL.Trim();
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read the default image URL for CatalogID '{catalogID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Lists candidate image URLs for one face of a printing, best first: images of the requested
    /// face, then the printing's own image, then images of the other faces, all trimmed and with
    /// case-insensitive duplicates removed.
    /// </summary>
    public bool TryReadFaceImageURLs(
    string catalogID,
    int faceIndex,
    out List<string> imageURLs)
    {
        imageURLs = new List<string>();
        // The local function below cannot capture the out parameter, which C# forbids, so it
        // writes through this alias to the same list.
        List<string> collectedURLs = imageURLs;

        if (!IsInitialized ||
            !Guid.TryParse(catalogID, out Guid parsedCatalogID) ||
            faceIndex < 0)
        {
            return false;
        }

        catalogID = parsedCatalogID.ToString();

        try
        {
            using SQLiteConnection connection = new(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // The version query only proves the printing exists and supplies its main image; a
            // printing with no AllVersions row returns false even if CardFaces rows exist.
            const string versionQuery =
                "SELECT ImageURL FROM AllVersions WHERE CatalogID = ? LIMIT 1";

            const string facesQuery =
                "SELECT CardFace, ImageURL FROM CardFaces WHERE CatalogID = ? ORDER BY CardFace";

            List<CardImageURLRecord> versionRecords = connection.Query<CardImageURLRecord>(
                versionQuery,
                catalogID);

            if (versionRecords.Count == 0)
            {
                return false;
            }

            List<CardFaceImageURLRecord> faceRecords = connection.Query<CardFaceImageURLRecord>(
                facesQuery,
                catalogID);

            // Deduplication ignores case, so two URLs differing only in letter case count as one
            // and the first seen keeps its place.
            HashSet<string> seenURLs = new(StringComparer.OrdinalIgnoreCase);

            void AddURL(string url)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                string trimmedURL = url.Trim();

                if (seenURLs.Add(trimmedURL))
                {
                    collectedURLs.Add(trimmedURL);
                }
            }

            // Example: faces 0 and 1 with images F0 and F1, printing image P and faceIndex 1 give
            // F1, P, F0; a faceIndex with no matching face starts the list at P.
            foreach (CardFaceImageURLRecord faceRecord in faceRecords)
            {
                if (faceRecord.CardFace == faceIndex)
                {
                    AddURL(faceRecord.ImageURL);
                }
            }

            AddURL(versionRecords[0].ImageURL);

            foreach (CardFaceImageURLRecord faceRecord in faceRecords)
            {
                if (faceRecord.CardFace != faceIndex)
                {
                    AddURL(faceRecord.ImageURL);
                }
            }

            // True only when at least one non-blank URL was found.
            return imageURLs.Count > 0;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read face image URLs for CatalogID '{catalogID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Builds a full CardInfoData for one printing from several queries on one connection: core
    /// fields, other sets, keywords, format legality, languages, related cards and faces; any
    /// exception discards the partial result.
    /// </summary>
    public bool TryReadCardInfo(
        string catalogID,
        out CardInfoData cardInfoData)
    {
        cardInfoData = null;

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            return false;
        }

        catalogID = parsedCatalogID.ToString();

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // Printing-specific fields come from AllVersions and oracle-level fields from
            // LatestVersions, so rules text and name follow the card's latest wording rather than
            // this printing's.
            const string query =
                "SELECT av.CatalogID, av.OracleID, av.FaceCount, av.SetID, si.SetName, si.SetCode, " +
                "av.Rarity, av.FlavorText, av.ArtistName, av.ReleaseDate, av.Language, av.Layout, " +
                "lv.CardName, lv.CastingCost, lv.Colors, lv.ColorConnection, lv.TypeClassification, " +
                "lv.OfficialText, lv.Power, lv.Toughness " +
                "FROM AllVersions AS av " +
                "LEFT JOIN LatestVersions AS lv ON lv.OracleID = av.OracleID " +
                "LEFT JOIN SetInfo AS si ON si.SetID = av.SetID " +
                "WHERE av.CatalogID = ? " +
                "LIMIT 1";

            List<CardInfoCoreRecord> records = connection.Query<CardInfoCoreRecord>(
                query,
                catalogID);

            if (records.Count == 0)
            {
                return false;
            }

            CardInfoCoreRecord record = records[0];
            cardInfoData = new CardInfoData
            {
                CatalogID = record.CatalogID,
                OracleID = record.OracleID,
                FaceCount = record.FaceCount,
                SetID = record.SetID,
                SetName = record.SetName,
                SetCode = record.SetCode,
                Rarity = record.Rarity,
                FlavorText = record.FlavorText,
                ArtistName = record.ArtistName,
                ReleaseDate = record.ReleaseDate,
                Language = record.Language,
                Layout = record.Layout,
                CardName = record.CardName,
                CastingCost = record.CastingCost,
                Colors = record.Colors,
                ColorConnection = record.ColorConnection,
                TypeClassification = record.TypeClassification,
                OfficialText = record.OfficialText,
                Power = record.Power,
                Toughness = record.Toughness
            };

            // Opens its own second connection; if it fails, the card info is still returned
            // without additional sets.
            if (TryReadAdditionalSets(
                    catalogID,
                    out List<CardAdditionalSetRecord> additionalSets))
            {
                foreach (CardAdditionalSetRecord additionalSet in additionalSets)
                {
                    cardInfoData.AdditionalSets.Add(
                        new CardInfoAdditionalSetData
                        {
                            CatalogID = additionalSet.CatalogID,
                            SetCode = additionalSet.SetCode,
                            SetName = additionalSet.SetName
                        });
                }
            }

            // Keywords and legality are keyed by OracleID, so a printing without one simply gets
            // empty lists.
            if (!string.IsNullOrWhiteSpace(record.OracleID))
            {
                const string keywordsQuery =
                    "SELECT Keyword FROM Keywords WHERE OracleID = ? " +
                    "ORDER BY Keyword COLLATE NOCASE";

                const string formatLegalityQuery =
                    "SELECT Format, Legality FROM FormatLegality WHERE OracleID = ? " +
                    "ORDER BY Format COLLATE NOCASE";

                List<string> keywords = connection.QueryScalars<string>(
                    keywordsQuery,
                    record.OracleID);
                cardInfoData.Keywords.AddRange(keywords);

                List<CardInfoFormatData> formatLegalities =
                    connection.Query<CardInfoFormatData>(
                    formatLegalityQuery,
                    record.OracleID);
                cardInfoData.FormatLegalities.AddRange(formatLegalities);
            }

            // Finds printings with the same OracleID, set and collector number, meaning the same
            // card in other languages, ordered by language and with the requested printing first
            // within its own language.
            const string languagesQuery =
                "SELECT candidate.CatalogID, candidate.Language " +
                "FROM AllVersions AS original " +
                "INNER JOIN AllVersions AS candidate ON candidate.OracleID = original.OracleID " +
                "AND candidate.SetID = original.SetID AND candidate.CollectorNumber = original.CollectorNumber " +
                "WHERE original.CatalogID = ? AND original.OracleID IS NOT NULL " +
                "AND original.SetID IS NOT NULL AND original.CollectorNumber IS NOT NULL " +
                "AND TRIM(original.CollectorNumber) <> '' AND candidate.Language IS NOT NULL " +
                "AND TRIM(candidate.Language) <> '' " +
                "ORDER BY candidate.Language COLLATE NOCASE, CASE WHEN candidate.CatalogID = original.CatalogID THEN 0 ELSE 1 END, " +
                "candidate.CatalogID COLLATE NOCASE";

            List<CardInfoLanguageData> alternateLanguages = connection.Query<CardInfoLanguageData>(
                languagesQuery,
                catalogID);
            // Because of that order, keeping only the first row per language returns this
            // printing's own CatalogID for its own language and the lowest CatalogID for each
            // other language.
            HashSet<string> seenLanguages = new(StringComparer.OrdinalIgnoreCase);

            foreach (CardInfoLanguageData language in alternateLanguages)
            {
                if (string.IsNullOrWhiteSpace(language.Language))
                {
                    continue;
                }

                // Trimming before the set check makes "en" and " en" count as the same language.
                language.Language = language.Language.Trim();
                if (seenLanguages.Add(language.Language))
                {
                    cardInfoData.Languages.Add(language);
                }
            }

            // When the printing has no collector number or no other match, the list falls back to
            // the printing's own language alone.
            if (cardInfoData.Languages.Count == 0 &&
                !string.IsNullOrWhiteSpace(record.Language))
            {
                cardInfoData.Languages.Add(new CardInfoLanguageData
                {
                    CatalogID = record.CatalogID,
                    Language = record.Language.Trim()
                });
            }

            // The related card name is the latest oracle name when non-blank, otherwise the first
            // face's name; blank strings become null through NULLIF so COALESCE can skip them.
            const string relatedCardsQuery =
                "SELECT rc.RelatedCatalogID AS CatalogID, rc.Component, " +
                "COALESCE(NULLIF(TRIM(lv.CardName), ''), " +
                "(SELECT NULLIF(TRIM(cf.CardName), '') FROM CardFaces AS cf WHERE cf.CatalogID = rc.RelatedCatalogID ORDER BY cf.CardFace LIMIT 1)) AS CardName " +
                "FROM RelatedCards AS rc " +
                "LEFT JOIN AllVersions AS av ON av.CatalogID = rc.RelatedCatalogID " +
                "LEFT JOIN LatestVersions AS lv ON lv.OracleID = av.OracleID " +
                "WHERE rc.CatalogID = ? " +
                "ORDER BY rc.Component COLLATE NOCASE, CardName COLLATE NOCASE, rc.RelatedCatalogID COLLATE NOCASE";

            List<CardInfoRelatedCardData> relatedCards =
                connection.Query<CardInfoRelatedCardData>(
                relatedCardsQuery,
                catalogID);
            cardInfoData.RelatedCards.AddRange(relatedCards);

            // Faces are ordered by face number so index 0 in Faces is face 0 when the catalog
            // numbers faces from zero.
            const string facesQuery =
                "SELECT CardFace, CardName, ImageURL, CastingCost, Colors, TypeClassification, " +
                "OfficialText, Power, Toughness, FlavorText, ArtistName " +
                "FROM CardFaces WHERE CatalogID = ? ORDER BY CardFace";

            List<CardInfoFaceData> faces = connection.Query<CardInfoFaceData>(
                facesQuery,
                catalogID);
            cardInfoData.Faces.AddRange(faces);

            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read card information for CatalogID '{catalogID}': {exception.Message}");

            cardInfoData = null;
            return false;
        }
    }

    /// <summary>
    /// Reads the LatestVersions row for an OracleID: its latest CatalogID and card name.
    /// </summary>
    public bool TryReadSource(
        string oracleID,
        out CardSourceRecord cardSourceRecord)
    {
        cardSourceRecord = null;

        if (!IsInitialized || !Guid.TryParse(oracleID, out Guid parsedOracleID))
        {
            return false;
        }

        oracleID = parsedOracleID.ToString();

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            const string query =
                "SELECT OracleID, LatestVersion, CardName " +
                "FROM LatestVersions WHERE OracleID = ? LIMIT 1";

            List<CardSourceRecord> records = connection.Query<CardSourceRecord>(
                query,
                oracleID);

            if (records.Count == 0)
            {
                return false;
            }

            cardSourceRecord = records[0];
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read OracleID '{oracleID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Follows TryReadSource to the latest printing and returns its CatalogID in Guid default form;
    /// a missing or non-GUID LatestVersion gives false.
    /// </summary>
    public bool TryGetLatestVersionCatalogID(string oracleID, out string catalogID)
    {
        catalogID = null;

        if (!TryReadSource(oracleID, out CardSourceRecord source))
        {
            return false;
        }

        if (!Guid.TryParse(source.LatestVersion, out Guid latestCatalogID))
        {
            return false;
        }

        catalogID = latestCatalogID.ToString();
        return true;
    }

    /// <summary>
    /// Finds the same card, same set and same collector number, printed in the requested language;
    /// language matching ignores case and surrounding spaces.
    /// </summary>
    public bool TryGetPreferredLanguageCatalogID(string catalogID, string language, out string preferredCatalogID)
    {
        preferredCatalogID = null;

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(language))
        {
            return false;
        }

        catalogID = parsedCatalogID.ToString();
        language = language.Trim().ToLowerInvariant();

        try
        {
            using SQLiteConnection connection = new(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // When the given printing is already in that language it wins, otherwise the lowest
            // CatalogID does; printings without set or collector number yield no row.
            const string query =
                "SELECT preferred.CatalogID " +
                "FROM AllVersions AS original " +
                "INNER JOIN AllVersions AS preferred ON preferred.OracleID = original.OracleID " +
                "AND preferred.SetID = original.SetID AND preferred.CollectorNumber = original.CollectorNumber " +
                "WHERE original.CatalogID = ? AND original.OracleID IS NOT NULL " +
                "AND original.SetID IS NOT NULL AND original.CollectorNumber IS NOT NULL " +
                "AND TRIM(original.CollectorNumber) <> '' AND preferred.Language = ? COLLATE NOCASE " +
                "ORDER BY CASE WHEN preferred.CatalogID = original.CatalogID THEN 0 ELSE 1 END, preferred.CatalogID COLLATE NOCASE " +
                "LIMIT 1";

            List<PreferredLanguageRecord> records =
                connection.Query<PreferredLanguageRecord>(
                    query,
                    catalogID,
                    language);

            // A found row whose CatalogID is not a GUID is reported the same as no match.
            if (records.Count == 0 || !Guid.TryParse(records[0].CatalogID, out Guid parsedPreferredCatalogID))
            {
                return false;
            }

            preferredCatalogID = parsedPreferredCatalogID.ToString();
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to resolve preferred language '{language}' for CatalogID '{catalogID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Finds the printing flagged IsDefault among those sharing this card's OracleID, set and
    /// collector number; it succeeds only when exactly one exists.
    /// </summary>
    public bool TryGetDefaultPrintingCatalogID(string catalogID, out string defaultCatalogID)
    {
        defaultCatalogID = null;

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            return false;
        }

        try
        {
            using SQLiteConnection connection = new(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // LIMIT 2 is enough to tell one match from several without reading them all.
            const string query =
                "SELECT candidate.CatalogID " +
                "FROM AllVersions AS original " +
                "INNER JOIN AllVersions AS candidate ON candidate.OracleID = original.OracleID " +
                "AND candidate.SetID = original.SetID AND candidate.CollectorNumber = original.CollectorNumber " +
                "WHERE original.CatalogID = ? AND candidate.IsDefault = 1 " +
                "LIMIT 2;";

            List<string> records = connection.QueryScalars<string>(query, parsedCatalogID.ToString());

            // Zero or two rows both return false, so an ambiguous default is never chosen
            // arbitrarily.
            if (records.Count != 1 || !Guid.TryParse(records[0], out Guid parsedDefaultCatalogID))
            {
                return false;
            }

            defaultCatalogID = parsedDefaultCatalogID.ToString();
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                $"CardCatalogMGR: Unable to resolve default printing for CatalogID '{catalogID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Confirms a printing exists and returns its CatalogID and OracleID.
    /// </summary>
    public bool TryReadVersion(
        string catalogID,
        out CardVersionRecord cardVersionRecord)
    {
        cardVersionRecord = null;

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            return false;
        }

        catalogID = parsedCatalogID.ToString();

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            const string query =
                "SELECT CatalogID, OracleID " +
                "FROM AllVersions WHERE CatalogID = ? LIMIT 1";

            List<CardVersionRecord> records = connection.Query<CardVersionRecord>(
                query,
                catalogID);

            if (records.Count == 0)
            {
                return false;
            }

            cardVersionRecord = records[0];
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read CatalogID '{catalogID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Lists only default printings of an oracle, newest first; true only when at least one exists.
    /// </summary>
    public bool TryReadVersions(
        string oracleID,
        out List<CardVersionRecord> cardVersionRecords)
    {
        cardVersionRecords = new List<CardVersionRecord>();

        if (!IsInitialized || !Guid.TryParse(oracleID, out Guid parsedOracleID))
        {
            return false;
        }

        oracleID = parsedOracleID.ToString();

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // ReleaseDate sorts as stored text, and CatalogID breaks ties between printings of the
            // same date.
            const string query =
                "SELECT CatalogID, OracleID " +
                "FROM AllVersions WHERE OracleID = ? AND IsDefault = 1 ORDER BY ReleaseDate DESC, CatalogID COLLATE NOCASE";

            cardVersionRecords = connection.Query<CardVersionRecord>(
                query,
                oracleID);

            return cardVersionRecords.Count > 0;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to read versions for OracleID '{oracleID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Lists one representative printing for every other set containing the same OracleID, sorted
    /// by release date and then set code; an empty list still returns true.
    /// </summary>
    public bool TryReadAdditionalSets(
        string catalogID,
        out List<CardAdditionalSetRecord> additionalSets)
    {
        additionalSets = new List<CardAdditionalSetRecord>();

        if (!IsInitialized || !Guid.TryParse(catalogID, out Guid parsedCatalogID))
        {
            return false;
        }

        catalogID = parsedCatalogID.ToString();

        try
        {
            using SQLiteConnection connection = new(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // Within each set the rows are ranked so the first is the best representative: same
            // language as the original, then English, then any other; default printings before
            // others; then collector number and CatalogID.
            const string query =
                "SELECT candidate.CatalogID, candidate.SetID, si.SetCode, si.SetName, candidate.ReleaseDate " +
                "FROM AllVersions AS original " +
                "INNER JOIN AllVersions AS candidate ON candidate.OracleID = original.OracleID " +
                "INNER JOIN SetInfo AS si ON si.SetID = candidate.SetID " +
                "WHERE original.CatalogID = ? AND candidate.SetID <> original.SetID " +
                "AND si.SetCode IS NOT NULL AND TRIM(si.SetCode) <> '' " +
                "ORDER BY candidate.SetID COLLATE NOCASE, " +
                "CASE WHEN candidate.Language = original.Language COLLATE NOCASE THEN 0 " +
                "WHEN candidate.Language = 'en' COLLATE NOCASE THEN 1 ELSE 2 END, " +
                "CASE WHEN candidate.IsDefault = 1 THEN 0 ELSE 1 END, candidate.CollectorNumber COLLATE NOCASE, candidate.CatalogID COLLATE NOCASE";

            List<CardAdditionalSetRecord> records = connection.Query<CardAdditionalSetRecord>(
                query,
                catalogID);
            // Keeping the first row per SetID relies on the ORDER BY above, so changing that order
            // changes which printing represents each set.
            HashSet<string> seenSetIDs = new(StringComparer.OrdinalIgnoreCase);

            foreach (CardAdditionalSetRecord record in records)
            {
                if (string.IsNullOrWhiteSpace(record.SetID))
                {
                    continue;
                }

                if (seenSetIDs.Add(record.SetID))
                {
                    additionalSets.Add(record);
                }
            }

            // Re-sorts the chosen rows for display; dates compare ordinally as text, and equal
            // dates fall back to set code ignoring case.
            additionalSets.Sort((a, b) =>
            {
                int comparison = string.Compare(a.ReleaseDate, b.ReleaseDate, StringComparison.Ordinal);
                return comparison != 0
                    ? comparison
                    : string.Compare(a.SetCode, b.SetCode, StringComparison.OrdinalIgnoreCase);
            });

            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to retrieve additional sets for CatalogID '{catalogID}': {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Reads version, schema and hash from the first CatalogInfo row of any catalog file; failure
    /// is only a warning because InitializeCatalog decides what to do next.
    /// </summary>
    private bool TryReadCatalogInfo(
        string catalogPath,
        out CatalogInfoRecord catalogInfo)
    {
        catalogInfo = null;

        try
        {
            using var connection = new SQLiteConnection(
                catalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            const string query =
                "SELECT CatalogVersion, SchemaVersion, CatalogHash FROM CatalogInfo LIMIT 1";

            List<CatalogInfoRecord> records = connection.Query<CatalogInfoRecord>(query);

            if (records.Count == 0)
            {
                return false;
            }

            catalogInfo = records[0];
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                $"CardCatalogMGR: Unable to read catalog info from '{catalogPath}': {exception.Message}");

            return false;
        }
    }

    private bool IsSchemaSupported(int schemaVersion)
    {
        return schemaVersion == SupportedSchemaVersion;
    }

    /// <summary>
    /// Installs a catalog by copying to a temporary file beside the destination and then moving it
    /// into place, so the destination is only changed by the final Replace or Move.
    /// </summary>
    private bool TryCopyCatalog(
        string sourcePath,
        string destinationPath)
    {
        string tempPath = destinationPath + ".tmp";

        try
        {
            // File.Copy without overwrite throws when the target exists, so a temporary file left
            // by an earlier failed copy is removed first.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            File.Copy(sourcePath, tempPath);

            // File.Replace needs an existing destination and File.Move needs a missing one, so the
            // step is chosen by which case applies; the null argument means no backup file is
            // kept.
            if (File.Exists(destinationPath))
            {
                File.Replace(
                    tempPath,
                    destinationPath,
                    null);
            }
            else
            {
                File.Move(
                    tempPath,
                    destinationPath);
            }

            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to install catalog: {exception.Message}");

            // Removes the partial temporary file after a failure.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            return false;
        }
    }

    /// <summary>
    /// Paged filtered search over LatestVersions, one result per OracleID; totalMatches counts all
    /// matches while results holds one page. Returns false for bad input or query errors, and true
    /// with zero matches when a filter excludes everything or no filter is given.
    /// </summary>
    public bool TrySearchCards(
        CardSearchQuery query,
        out List<CardSearchResult> results,
        out int totalMatches)
    {
        results = new List<CardSearchResult>();
        totalMatches = 0;

        if (!IsInitialized || query == null || query.PageNumber < 1 || query.PageSize < 1)
        {
            return false;
        }

        // Every text filter is trimmed and null becomes empty, so blank text counts as no filter;
        // only Color is upper-cased here.
        string normalizedName = query.CardName?.Trim() ?? string.Empty;
        string normalizedColor = query.Color?.Trim().ToUpperInvariant() ?? string.Empty;
        string normalizedSetID = query.SetID?.Trim() ?? string.Empty;
        string normalizedRarity = query.Rarity?.Trim() ?? string.Empty;
        string normalizedLegalFormat = query.LegalFormat?.Trim() ?? string.Empty;
        List<string> includedRarities = query.IncludedRarities;
        List<string> includedCardTypes = query.IncludedCardTypes;
        List<string> includedColors = query.IncludedColors;
        List<string> includedKeywords = query.IncludedKeywords;
        List<string> includedSetTypes = query.IncludedSetTypes;

        // && binds tighter than ||, so each line tests one list; a present but empty list of set
        // types, rarities, colors or keywords means nothing can match, so the search ends with
        // zero matches.
        if (includedSetTypes != null && includedSetTypes.Count == 0 ||
            includedRarities != null && includedRarities.Count == 0 ||
            includedColors != null && includedColors.Count == 0 ||
            includedKeywords != null && includedKeywords.Count == 0)
        {
            return true;
        }

        // With no filter at all the search returns no results instead of listing the whole
        // catalog.
        if (normalizedName.Length == 0 &&
            normalizedColor.Length == 0 &&
            normalizedSetID.Length == 0 &&
            normalizedRarity.Length == 0 &&
            normalizedLegalFormat.Length == 0 &&
            includedSetTypes == null &&
            includedRarities == null &&
            includedCardTypes == null &&
            includedColors == null &&
            includedKeywords == null)
        {
            return true;
        }

        // These filters apply to printings rather than oracles, and they switch the returned
        // CatalogID from the latest printing to the newest matching default printing.
        bool usesVersionFilters = normalizedSetID.Length > 0 ||
                                  normalizedRarity.Length > 0 ||
                                  includedRarities != null ||
                                  includedSetTypes != null;
        // lookupClauses and parameters must grow together, since each ? is bound by position in
        // the order clauses are appended.
        List<string> lookupClauses = new()
        {
            "lv.LatestVersion IS NOT NULL",
            "lv.CardName IS NOT NULL"
        };
        List<object> parameters = new();
        // Backslash is escaped first so the escapes added for % and _ are not doubled; for example
        // "50%_x" becomes "50\%\_x", and LIKE then matches those characters literally.
        string escapedName = normalizedName
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");

        if (normalizedName.Length > 0)
        {
            lookupClauses.Add("lv.CardName LIKE ? ESCAPE '\\' COLLATE NOCASE");
            parameters.Add($"%{escapedName}%");
        }

        // Builds one clause per color: "C" means no colors, a single letter from WUBRG means the
        // Colors text contains it; for example W and U with MatchAllColors false give an OR of two
        // INSTR tests bound to W then U.
        if (includedColors != null)
        {
            List<string> colorClauses = new();

            foreach (string includedColor in includedColors)
            {
                string normalizedIncludedColor = includedColor?.Trim().ToUpperInvariant();

                if (normalizedIncludedColor == "C")
                {
                    colorClauses.Add("COALESCE(lv.Colors, '') = ''");
                }
                else if (normalizedIncludedColor?.Length == 1 &&
                         "WUBRG".Contains(normalizedIncludedColor))
                {
                    colorClauses.Add("INSTR(COALESCE(lv.Colors, ''), ?) > 0");
                    parameters.Add(normalizedIncludedColor);
                }
                else
                {
                    // A null or unrecognised color fails the whole search rather than being
                    // ignored.
                    return false;
                }
            }

            string colorOperator = query.MatchAllColors ? " AND " : " OR ";
            lookupClauses.Add($"({string.Join(colorOperator, colorClauses)})");
        }
        else if (normalizedColor.Length > 0)
        {
            // Single-color form, used only when IncludedColors is null; the same "C" and WUBRG
            // rules apply.
            if (normalizedColor == "C")
            {
                lookupClauses.Add("COALESCE(lv.Colors, '') = ''");
            }
            else if (normalizedColor.Length == 1 && "WUBRG".Contains(normalizedColor))
            {
                lookupClauses.Add("INSTR(COALESCE(lv.Colors, ''), ?) > 0");
                parameters.Add(normalizedColor);
            }
            else
            {
                return false;
            }
        }

        // Requires a FormatLegality row with Legality exactly 'legal' for the format, with the
        // format name compared ignoring case.
        if (normalizedLegalFormat.Length > 0)
        {
            lookupClauses.Add(
                "EXISTS (SELECT 1 FROM FormatLegality AS fl " +
                "WHERE fl.OracleID = lv.OracleID AND fl.Format = ? COLLATE NOCASE AND fl.Legality = 'legal')");
            parameters.Add(normalizedLegalFormat);
        }

        if (includedCardTypes != null)
        {
            // Card types are not in the early empty-list check above, so an empty list ends the
            // search here with zero matches.
            if (includedCardTypes.Count == 0)
            {
                return true;
            }

            // Turns the dash and '//' separators into spaces and pads both ends, so "Legendary
            // Creature — Elf" becomes " Legendary Creature   Elf " and LIKE "% Elf %" matches
            // whole words only.
            const string normalizedTypeLine =
                "(' ' || REPLACE(REPLACE(COALESCE(lv.TypeClassification, ''), '—', ' '), '//', ' ') || ' ')";
            List<string> alternativeTypeClauses = new();

            foreach (string includedCardType in includedCardTypes)
            {
                if (string.IsNullOrWhiteSpace(includedCardType))
                {
                    continue;
                }

                string escapedValue = includedCardType
                    .Trim()
                    .Replace("\\", "\\\\")
                    .Replace("%", "\\%")
                    .Replace("_", "\\_");

                alternativeTypeClauses.Add($"{normalizedTypeLine} LIKE ? ESCAPE '\\' COLLATE NOCASE");
                // The value is wrapped in spaces and % so it matches a whole word anywhere on the
                // padded type line.
                parameters.Add($"% {escapedValue} %");
            }

            // A list holding only blank entries is treated like an empty list: zero matches.
            if (alternativeTypeClauses.Count == 0)
            {
                return true;
            }

            string typeOperator = query.MatchAllCardTypes ? " AND " : " OR ";
            lookupClauses.Add($"({string.Join(typeOperator, alternativeTypeClauses)})");
        }

        // Each keyword must exist in the Keywords table for the oracle, compared ignoring case;
        // blank entries are skipped, and a list of only blanks yields zero matches.
        if (includedKeywords != null)
        {
            List<string> keywordClauses = new();

            foreach (string includedKeyword in includedKeywords)
            {
                if (string.IsNullOrWhiteSpace(includedKeyword))
                {
                    continue;
                }

                keywordClauses.Add(
                    "EXISTS (SELECT 1 FROM Keywords AS k WHERE k.OracleID = lv.OracleID AND k.Keyword = ? COLLATE NOCASE)");
                parameters.Add(includedKeyword.Trim());
            }

            if (keywordClauses.Count == 0)
            {
                return true;
            }

            string keywordOperator = query.MatchAllKeywords ? " AND " : " OR ";
            lookupClauses.Add($"({string.Join(keywordOperator, keywordClauses)})");
        }

        // Clauses for one matching default printing of the current oracle; they feed both the
        // membership filter and the CatalogID subquery below.
        List<string> defaultVersionClauses = new()
        {
            "av.OracleID = lv.OracleID",
            "av.IsDefault = 1"
        };
        List<object> defaultVersionParameters = new();

        if (normalizedSetID.Length > 0)
        {
            defaultVersionClauses.Add("av.SetID = ?");
            defaultVersionParameters.Add(normalizedSetID);
        }

        // One ? per entry in an IN list; entries are bound untrimmed, and a non-null
        // IncludedRarities makes the single Rarity value unused.
        if (includedRarities != null)
        {
            string rarityParameterList = string.Join(
                ", ",
                includedRarities.ConvertAll(_ => "?"));

            defaultVersionClauses.Add(
                $"av.Rarity COLLATE NOCASE IN ({rarityParameterList})");
            defaultVersionParameters.AddRange(includedRarities);
        }
        else if (normalizedRarity.Length > 0)
        {
            defaultVersionClauses.Add("av.Rarity = ? COLLATE NOCASE");
            defaultVersionParameters.Add(normalizedRarity);
        }

        // Keeps printings whose set has one of the given set types, compared ignoring case.
        if (includedSetTypes != null)
        {
            string setTypeParameterList = string.Join(
                ", ",
                includedSetTypes.ConvertAll(_ => "?"));

            defaultVersionClauses.Add(
                $"av.SetID IN (SELECT si.SetID FROM SetInfo AS si WHERE si.SetType COLLATE NOCASE IN ({setTypeParameterList}))");
            defaultVersionParameters.AddRange(includedSetTypes);
        }

        // Without version filters each result shows the oracle's latest printing.
        string selectedCatalogIDExpression = "lv.LatestVersion";

        if (usesVersionFilters)
        {
            string defaultVersionWhere =
                "FROM AllVersions AS av WHERE " + string.Join(" AND ", defaultVersionClauses);
            // Removing the correlation to lv makes the membership subquery independent of the
            // outer row: it lists every OracleID with at least one matching default printing.
            List<string> alternateDefaultVersionClauses = new(defaultVersionClauses);
            alternateDefaultVersionClauses.Remove("av.OracleID = lv.OracleID");

            // Appended last, so the version parameters come after all other lookup parameters in
            // the count and WHERE bindings.
            lookupClauses.Add(
                "lv.OracleID IN (SELECT av.OracleID FROM AllVersions AS av WHERE " +
                string.Join(" AND ", alternateDefaultVersionClauses) +
                ")");
            parameters.AddRange(defaultVersionParameters);
            // Correlated subquery picking the newest matching default printing for each result
            // row, with CatalogID breaking date ties.
            selectedCatalogIDExpression =
                $"(SELECT av.CatalogID {defaultVersionWhere} " +
                "ORDER BY av.ReleaseDate DESC, av.CatalogID COLLATE NOCASE LIMIT 1)";
        }

        string whereClause = "FROM LatestVersions AS lv WHERE " + string.Join(" AND ", lookupClauses);

        try
        {
            Stopwatch queryTimer = Stopwatch.StartNew();

            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // The count query shares the WHERE clause and parameters with the page query, so
            // totalMatches matches the rows being paged.
            const string countQuery =
                "SELECT COUNT(*) ";

            List<int> counts = connection.QueryScalars<int>(
                countQuery + whereClause,
                parameters.ToArray());

            totalMatches = counts.Count > 0 ? counts[0] : 0;
            long countElapsedMilliseconds = queryTimer.ElapsedMilliseconds;

            // With no matches the page query is skipped and true is returned with empty results.
            if (totalMatches == 0)
            {
                return true;
            }

            // Binding order must follow placeholder order in the page query: the select-list
            // subquery comes first, then WHERE, then ORDER BY, then LIMIT and OFFSET; for example
            // name "bolt" and SetID "abc" bind abc, %bolt%, abc, bolt, bolt%, 10, 0.
            List<object> resultParameters = new();

            if (usesVersionFilters)
            {
                resultParameters.AddRange(defaultVersionParameters);
            }

            resultParameters.AddRange(parameters);
            string orderByClause = "lv.CardName COLLATE NOCASE, lv.OracleID COLLATE NOCASE";

            // With a name filter, exact names sort first, then names starting with the text, then
            // names only containing it.
            if (normalizedName.Length > 0)
            {
                orderByClause =
                    "CASE WHEN lv.CardName = ? COLLATE NOCASE THEN 0 " +
                    "WHEN lv.CardName LIKE ? ESCAPE '\\' COLLATE NOCASE THEN 1 ELSE 2 END, " +
                    orderByClause;
                resultParameters.Add(normalizedName);
                resultParameters.Add($"{escapedName}%");
            }

            resultParameters.Add(query.PageSize);
            // Offset is computed in long to avoid int overflow; page 3 with size 10 skips 20 rows.
            resultParameters.Add((long)(query.PageNumber - 1) * query.PageSize);

            string resultQuery =
                "SELECT lv.OracleID, " +
                $"{selectedCatalogIDExpression} AS CatalogID, lv.CardName, lv.Colors " +
                $"{whereClause} " +
                $"ORDER BY {orderByClause} LIMIT ? OFFSET ?";
            List<CardSearchRecord> records = connection.Query<CardSearchRecord>(
                resultQuery,
                resultParameters.ToArray());

            foreach (CardSearchRecord record in records)
            {
                results.Add(
                    new CardSearchResult(
                        record.OracleID,
                        record.CatalogID,
                        record.CardName,
                        record.Colors));
            }

            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to search catalog: {exception.Message}");

            // Clears any partly filled output so a failure never returns stale rows.
            results.Clear();
            totalMatches = 0;
            return false;
        }
    }

    /// <summary>
    /// Returns card type categories and card type keyword options from the menu table, ordered by
    /// SortOrder; after the first success both come from the cache.
    /// </summary>
    public bool TryReadSearchCardTypeOptions(
        out List<string> categories,
        out List<CardSearchTypeOption> keywords)
    {
        categories = new List<string>();
        keywords = new List<CardSearchTypeOption>();

        if (!IsInitialized)
        {
            return false;
        }

        if (cachedSearchCardTypeCategories != null &&
            cachedSearchCardTypeKeywords != null)
        {
            // Callers receive new lists so changing them does not alter the cache, though the
            // CardSearchTypeOption objects inside are shared.
            categories = new List<string>(cachedSearchCardTypeCategories);
            keywords = new List<CardSearchTypeOption>(cachedSearchCardTypeKeywords);
            return true;
        }

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // Both lists come from CatalogMenuOptions, told apart by OptionType.
            categories = connection.QueryScalars<string>(
                "SELECT OptionKey FROM CatalogMenuOptions " +
                "WHERE OptionType = 'CardTypeCategories' ORDER BY SortOrder");

            List<CardSearchTypeMenuRecord> records = connection.Query<CardSearchTypeMenuRecord>(
                "SELECT OptionKey, Categories FROM CatalogMenuOptions " +
                "WHERE OptionType = 'CardTypeKeywords' ORDER BY SortOrder");

            foreach (CardSearchTypeMenuRecord record in records)
            {
                keywords.Add(
                    new CardSearchTypeOption
                    {
                        Keyword = record.OptionKey,
                        Categories = string.IsNullOrEmpty(record.Categories)
                            ? new List<string>()
                            : new List<string>(record.Categories.Split('|'))
                    });
            }

            // Cached only after both queries succeed, so a failure leaves the cache empty and the
            // next call retries.
            cachedSearchCardTypeCategories = new List<string>(categories);
            cachedSearchCardTypeKeywords = new List<CardSearchTypeOption>(keywords);
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to load card type options: {exception.Message}");

            categories.Clear();
            keywords.Clear();
            return false;
        }
    }

    /// <summary>
    /// Same as the three-output overload below, with rarities discarded; it still fills the rarity
    /// cache.
    /// </summary>
    public bool TryReadSearchFilterOptions(
        out List<CardSearchSetOption> sets,
        out List<string> formats)
    {
        return TryReadSearchFilterOptions(out sets, out formats, out _);
    }

    /// <summary>
    /// Returns keyword filter options in SortOrder, cached after the first successful read and
    /// handed out as copies.
    /// </summary>
    public bool TryReadSearchKeywordOptions(out List<string> keywords)
    {
        keywords = new List<string>();

        if (!IsInitialized)
        {
            return false;
        }

        if (cachedSearchKeywords != null)
        {
            keywords = new List<string>(cachedSearchKeywords);
            return true;
        }

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            keywords = connection.QueryScalars<string>(
                "SELECT OptionKey FROM CatalogMenuOptions " +
                "WHERE OptionType = 'Keywords' ORDER BY SortOrder");
            cachedSearchKeywords = new List<string>(keywords);
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to load search keywords: {exception.Message}");

            keywords.Clear();
            return false;
        }
    }

    /// <summary>
    /// Loads sets, formats and rarities for the search filters from the menu table in one
    /// connection; the three caches are filled together and reused only when all three exist.
    /// </summary>
    public bool TryReadSearchFilterOptions(
        out List<CardSearchSetOption> sets,
        out List<string> formats,
        out List<string> rarities)
    {
        sets = new List<CardSearchSetOption>();
        formats = new List<string>();
        rarities = new List<string>();

        if (!IsInitialized)
        {
            return false;
        }

        if (cachedSearchSets != null &&
            cachedSearchFormats != null &&
            cachedSearchRarities != null)
        {
            sets = new List<CardSearchSetOption>(cachedSearchSets);
            formats = new List<string>(cachedSearchFormats);
            rarities = new List<string>(cachedSearchRarities);
            return true;
        }

        try
        {
            using var connection = new SQLiteConnection(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // OptionKey is aliased to SetID so the set option rows map straight onto
            // CardSearchSetOption.
            sets = connection.Query<CardSearchSetOption>(
                "SELECT OptionKey AS SetID, SetCode, SetName, SetType FROM CatalogMenuOptions " +
                "WHERE OptionType = 'Sets' ORDER BY SortOrder");

            formats = connection.QueryScalars<string>(
                "SELECT OptionKey FROM CatalogMenuOptions " +
                "WHERE OptionType = 'Formats' ORDER BY SortOrder");

            rarities = connection.QueryScalars<string>(
                "SELECT OptionKey FROM CatalogMenuOptions " +
                "WHERE OptionType = 'Rarities' ORDER BY SortOrder");

            cachedSearchSets = new List<CardSearchSetOption>(sets);
            cachedSearchFormats = new List<string>(formats);
            cachedSearchRarities = new List<string>(rarities);
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to load search filter options: {exception.Message}");

            sets.Clear();
            formats.Clear();
            rarities.Clear();
            return false;
        }
    }

    /// <summary>
    /// Quick name search against the in-memory index: exact normalized matches first, then names
    /// starting with the text, then names containing it, up to limit results; blank text gives true
    /// with no results.
    /// </summary>
    public bool TrySearchCards(
        string searchText,
        int limit,
        out List<CardSearchResult> results)
    {
        results = new List<CardSearchResult>();

        if (!IsInitialized || limit <= 0)
        {
            return false;
        }

        // Search text and index names go through the same normalization, so punctuation and case
        // differences do not block a match.
        string normalizedSearch = NormalizeCardSearchText(searchText);

        if (normalizedSearch.Length == 0)
        {
            return true;
        }

        if (!TryBuildCardSearchIndex())
        {
            return false;
        }

        // Each entry lands in at most one tier because the checks run from exact to contains with
        // else branches; each tier keeps the index order of name and OracleID.
        List<CardSearchIndexEntry> exactMatches = new();
        List<CardSearchIndexEntry> prefixMatches = new();
        List<CardSearchIndexEntry> containsMatches = new();

        // Example: searching "bolt" against "bolt", "bolt strike" and "twin bolt" places them in
        // the exact, prefix and contains tiers, and they are returned in that order.
        foreach (CardSearchIndexEntry entry in cardSearchIndex)
        {
            if (entry.NormalizedName == normalizedSearch)
            {
                exactMatches.Add(entry);
            }
            else if (entry.NormalizedName.StartsWith(
                         normalizedSearch,
                         StringComparison.Ordinal))
            {
                prefixMatches.Add(entry);
            }
            else if (entry.NormalizedName.IndexOf(
                         normalizedSearch,
                         StringComparison.Ordinal) >= 0)
            {
                containsMatches.Add(entry);
            }
        }

        // The tiers fill one shared results list, so a later tier only adds what room the earlier
        // ones left under limit.
        AddSearchResults(exactMatches, results, limit);
        AddSearchResults(prefixMatches, results, limit);
        AddSearchResults(containsMatches, results, limit);

        return true;
    }

    /// <summary>
    /// Builds the name index once from LatestVersions and keeps it until InitializeCatalog clears
    /// it; a failure leaves it null so the next search tries again.
    /// </summary>
    private bool TryBuildCardSearchIndex()
    {
        if (cardSearchIndex != null)
        {
            return true;
        }

        try
        {
            using SQLiteConnection connection = new(
                ActiveCatalogPath,
                SQLiteOpenFlags.ReadOnly,
                false);

            // The index inherits this order, which becomes the order of matches within each search
            // tier.
            List<CardSearchRecord> records = connection.Query<CardSearchRecord>(
                "SELECT OracleID, LatestVersion AS CatalogID, CardName, Colors " +
                "FROM LatestVersions WHERE OracleID IS NOT NULL AND " +
                "LatestVersion IS NOT NULL AND CardName IS NOT NULL " +
                "ORDER BY CardName COLLATE NOCASE, OracleID COLLATE NOCASE");

            List<CardSearchIndexEntry> index = new(records.Count);

            foreach (CardSearchRecord record in records)
            {
                // Rows with a non-GUID OracleID or CatalogID, a blank name, or a name with no
                // letters or digits are left out of the index.
                if (!Guid.TryParse(record.OracleID, out Guid oracleID) ||
                    !Guid.TryParse(record.CatalogID, out Guid catalogID) ||
                    string.IsNullOrWhiteSpace(record.CardName))
                {
                    continue;
                }

                string normalizedName = NormalizeCardSearchText(record.CardName);

                if (normalizedName.Length == 0)
                {
                    continue;
                }

                index.Add(
                    new CardSearchIndexEntry(
                        oracleID.ToString(),
                        catalogID.ToString(),
                        record.CardName,
                        record.Colors,
                        normalizedName));
            }

            cardSearchIndex = index;
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError(
                $"CardCatalogMGR: Unable to build card search index: {exception.Message}");

            return false;
        }
    }

    /// <summary>
    /// Appends matches until results reaches limit; the check runs before each add, so a results
    /// list already at limit receives nothing.
    /// </summary>
    private void AddSearchResults(
        List<CardSearchIndexEntry> matches,
        List<CardSearchResult> results,
        int limit)
    {
        foreach (CardSearchIndexEntry match in matches)
        {
            if (results.Count >= limit)
            {
                return;
            }

            results.Add(
                new CardSearchResult(
                    match.OracleID,
                    match.CatalogID,
                    match.CardName,
                    match.Colors));
        }
    }

    /// <summary>
    /// Lowercases letters and digits and collapses every run of other characters into one space,
    /// with none at either end; for example "  Sky-Hunter's  Call! " becomes "sky hunter s call".
    /// </summary>
    private static string NormalizeCardSearchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        StringBuilder builder = new(value.Length);
        bool needsSpace = false;
        string trimmedValue = value.Trim();

        for (int index = 0; index < trimmedValue.Length; index++)
        {
            char character = trimmedValue[index];

            // The pending space is written only when another letter or digit follows, so trailing
            // punctuation leaves no trailing space.
            if (char.IsLetterOrDigit(character))
            {
                if (needsSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(char.ToLowerInvariant(character));
                needsSpace = false;
            }
            else
            {
                // needsSpace stays false while the builder is empty, so leading punctuation never
                // produces a leading space.
                needsSpace = builder.Length > 0;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Single row of catalog metadata read by TryReadCatalogInfo; InitializeCatalog compares
    /// SchemaVersion for compatibility, CatalogVersion for updates and CatalogHash for equal
    /// versions.
    /// </summary>
    private class CatalogInfoRecord
    {
        public int CatalogVersion { get; set; }
        public int SchemaVersion { get; set; }
        public string CatalogHash { get; set; }
    }
}
