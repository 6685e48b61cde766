/*
 * Loads the color-combination table from a JSON text asset, checks it and indexes each combination
 * by its color mask. Initialize runs the load once. LoadColorCombinations deserializes the text,
 * ValidateAndIndexColorCombinations checks every entry and fills the lookup dictionary, and
 * GetColorCombination reads from that dictionary. Any problem with the asset throws
 * InvalidOperationException. Because IsInitialized is set only after a full load, a failed
 * Initialize can be called again.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

/// <summary>
/// One table entry. Its Group must agree with the number of colors set in Colors.
/// </summary>
public class ColorCombinationDefinition
{
    public string Id { get; set; } = "";
    public MagicColor Colors { get; set; }
    public ColorCombinationGroup Group { get; set; }
    public string Name { get; set; } = "";
    public string DisplayCode { get; set; } = "";
    public int SortOrder { get; set; }
}

public class ColorCombinationReferenceData
{
    /// <summary>
    /// These defaults apply when the JSON omits the keys. The schema version must still equal the
    /// supported constant, and the minimum card count must be at least 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public int MainColorMinimumCardCount { get; set; } = 4;
    public List<ColorCombinationDefinition> Combinations { get; set; } = new();
}

public class ReferenceDataMGR : MonoBehaviour
{
    private const int CurrentColorCombinationSchemaVersion = 1;

    /// <summary>
    /// Set as a serialized field. If it is null, loading throws.
    /// </summary>
    [SerializeField] private TextAsset colorCombinationsJson;

    /// <summary>
    /// Filled only after a whole file validates, so lookups made before a successful Initialize
    /// throw.
    /// </summary>
    private readonly Dictionary<MagicColor, ColorCombinationDefinition> colorCombinationsByColors = new();
    private readonly JsonSerializerOptions jsonOptions;

    public ColorCombinationReferenceData ColorCombinationData { get; private set; }
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Enum properties such as Colors and Group are read from their string names, and the true
    /// argument also accepts integer values. No property naming policy is set, so JSON keys are
    /// matched against the property names as they stand.
    /// </summary>
    public ReferenceDataMGR()
    {
        jsonOptions = new JsonSerializerOptions();
        jsonOptions.Converters.Add(
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
    }

    public void Initialize()
    {
        if (IsInitialized)
        {
            return;
        }

        LoadColorCombinations();
        IsInitialized = true;
    }

    /// <summary>
    /// An unknown mask throws KeyNotFoundException instead of returning null.
    /// </summary>
    public ColorCombinationDefinition GetColorCombination(MagicColor colors)
    {
        if (!colorCombinationsByColors.TryGetValue(colors, out ColorCombinationDefinition combination))
        {
            throw new KeyNotFoundException(
                $"No color combination is defined for mask '{colors}'.");
        }

        return combination;
    }

    private void LoadColorCombinations()
    {
        if (colorCombinationsJson == null)
        {
            throw new InvalidOperationException(
                "ColorCombinations.json has not been assigned.");
        }

        ColorCombinationReferenceData data;

        try
        {
            // JSON syntax errors are rethrown with the original kept as the inner exception. A
            // JSON literal null deserializes to null, which the next check catches.
            data = JsonSerializer.Deserialize<ColorCombinationReferenceData>(
                colorCombinationsJson.text,
                jsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                "Unable to deserialize ColorCombinations.json.",
                exception);
        }

        if (data == null)
        {
            throw new InvalidOperationException(
                "ColorCombinations.json did not contain reference data.");
        }

        ValidateAndIndexColorCombinations(data);
        // Assigned only after validation, so invalid data never becomes visible.
        ColorCombinationData = data;
    }

    private void ValidateAndIndexColorCombinations(
        ColorCombinationReferenceData data)
    {
        if (data.SchemaVersion != CurrentColorCombinationSchemaVersion)
        {
            throw new InvalidOperationException(
                $"Unsupported color-combination schema version '{data.SchemaVersion}'.");
        }

        if (data.MainColorMinimumCardCount < 1)
        {
            throw new InvalidOperationException(
                "MainColorMinimumCardCount must be at least 1.");
        }

        // The file must list exactly 32 entries, and the checks below also require every mask to
        // be distinct.
        if (data.Combinations == null || data.Combinations.Count != 32)
        {
            throw new InvalidOperationException(
                "ColorCombinations.json must contain exactly 32 canonical combinations.");
        }

        // Checks build into local collections and replace the live dictionary only after every
        // entry passes, so a bad file leaves earlier contents untouched.
        Dictionary<MagicColor, ColorCombinationDefinition> index = new();
        HashSet<string> identifiers = new(StringComparer.OrdinalIgnoreCase);

        foreach (ColorCombinationDefinition combination in data.Combinations)
        {
            if (combination == null)
            {
                throw new InvalidOperationException(
                    "ColorCombinations.json contains an empty combination.");
            }

            if (string.IsNullOrWhiteSpace(combination.Id))
            {
                throw new InvalidOperationException(
                    "Every color combination must have an ID.");
            }

            if (string.IsNullOrWhiteSpace(combination.Name))
            {
                throw new InvalidOperationException(
                    $"Color combination '{combination.Id}' must have a name.");
            }

            if (string.IsNullOrWhiteSpace(combination.DisplayCode))
            {
                throw new InvalidOperationException(
                    $"Color combination '{combination.Id}' must have a display code.");
            }

            // Any bit outside MagicColor.All is rejected.
            if ((combination.Colors & ~MagicColor.All) != 0)
            {
                throw new InvalidOperationException(
                    $"Color combination '{combination.Id}' contains an unsupported color value.");
            }

            // For example, White | Blue counts two colors, so that entry must be TwoColor.
            ColorCombinationGroup expectedGroup =
                GetCombinationGroup(combination.Colors);

            if (combination.Group != expectedGroup)
            {
                throw new InvalidOperationException(
                    $"Color combination '{combination.Id}' belongs to '{expectedGroup}', not '{combination.Group}'.");
            }

            if (combination.SortOrder < 0)
            {
                throw new InvalidOperationException(
                    $"Color combination '{combination.Id}' has an invalid sort order.");
            }

            // IDs are compared ignoring case, so 'abc' and 'ABC' count as duplicates.
            if (!identifiers.Add(combination.Id))
            {
                throw new InvalidOperationException(
                    $"Color combination ID '{combination.Id}' is duplicated.");
            }

            // TryAdd fails for a second entry with the same mask.
            if (!index.TryAdd(combination.Colors, combination))
            {
                throw new InvalidOperationException(
                    $"Color mask '{combination.Colors}' is assigned to more than one combination.");
            }
        }

        colorCombinationsByColors.Clear();
        foreach (KeyValuePair<MagicColor, ColorCombinationDefinition> entry in index)
        {
            colorCombinationsByColors.Add(entry.Key, entry.Value);
        }
    }

    private ColorCombinationGroup GetCombinationGroup(MagicColor colors)
    {
        // Counts only the five named flags, one point each, so other bits never change the group.
        int colorCount = 0;

        if ((colors & MagicColor.White) != 0)
        {
            colorCount++;
        }

        if ((colors & MagicColor.Blue) != 0)
        {
            colorCount++;
        }

        if ((colors & MagicColor.Black) != 0)
        {
            colorCount++;
        }

        if ((colors & MagicColor.Red) != 0)
        {
            colorCount++;
        }

        if ((colors & MagicColor.Green) != 0)
        {
            colorCount++;
        }

        return colorCount switch
        {
            0 => ColorCombinationGroup.Colorless,
            1 => ColorCombinationGroup.MonoColor,
            2 => ColorCombinationGroup.TwoColor,
            3 => ColorCombinationGroup.ThreeColor,
            4 => ColorCombinationGroup.FourColor,
            5 => ColorCombinationGroup.FiveColor,
            _ => throw new InvalidOperationException(
                $"Unsupported color count '{colorCount}'.")
        };
    }
}
