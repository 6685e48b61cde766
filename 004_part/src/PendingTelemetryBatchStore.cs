using System.Text.Json;

/// <summary>
/// Keeps the batch being sent in &lt;dataPath&gt;/Telemetry/PendingTelemetryBatch.json until it is
/// acknowledged, so a resend carries the same BatchId and the same body.
/// </summary>
public sealed class PendingTelemetryBatchStore
{
    private readonly string filePath;

    public PendingTelemetryBatchStore(string dataPath)
    {
        filePath = Path.Combine(dataPath, "Telemetry", "PendingTelemetryBatch.json");
    }

    /// <summary>
    /// Returns false when no batch is pending. The body is the saved text, unchanged.
    /// </summary>
    public bool TryLoad(out TelemetryBatch? batch, out string body)
    {
        if (!File.Exists(filePath))
        {
            batch = null;
            body = "";
            return false;
        }
        body = File.ReadAllText(filePath);
        batch = JsonSerializer.Deserialize<TelemetryBatch>(body);
        return true;
    }

    /// <summary>
    /// Writes a temporary file and moves it into place, so a stop mid-write leaves no partial batch.
    /// </summary>
    public string Save(TelemetryBatch batch)
    {
        string body = JsonSerializer.Serialize(batch);
        string temporaryPath = filePath + ".tmp";
        File.WriteAllText(temporaryPath, body);
        File.Move(temporaryPath, filePath, overwrite: true);
        return body;
    }

    public void Delete()
    {
        File.Delete(filePath);
    }
}
