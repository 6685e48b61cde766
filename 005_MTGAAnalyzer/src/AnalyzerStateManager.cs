/*
 * Loads and saves AnalyzerState as indented JSON in Database/AnalyzerState.json under the data
 * path. The constructor creates the Database folder. Load returns an empty state when the file is
 * missing or deserializes to null, and Save rewrites the whole file.
 */
using System.Text.Json;

public class AnalyzerStateManager
{
    private readonly string statePath;
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true
    };

    public AnalyzerStateManager(string dataPath)
    {
        string databaseFolder = Path.Combine(dataPath, "Database");

        Directory.CreateDirectory(databaseFolder);

        statePath = Path.Combine(databaseFolder, "AnalyzerState.json");
    }

    public AnalyzerState Load()
    {
        if (!File.Exists(statePath))
            return new AnalyzerState();

        string json = File.ReadAllText(statePath);

        return JsonSerializer.Deserialize<AnalyzerState>(json) ?? new AnalyzerState();
    }

    public void Save(AnalyzerState state)
    {
        string json = JsonSerializer.Serialize(state, jsonOptions);

        File.WriteAllText(statePath, json);
    }
}
