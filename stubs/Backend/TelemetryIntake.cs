using System.Text.Json;
using System.Text.Json.Nodes;

namespace FirstStrike.Backend;

/// <summary>
/// The Telemetry Manager's intake: each batch is stored once, as &lt;folder&gt;/&lt;BatchId&gt;.json
/// holding the body as received.
/// </summary>
public sealed class TelemetryIntake
{
    private readonly string folder;

    public TelemetryIntake(string folder)
    {
        this.folder = Directory.CreateDirectory(folder).FullName;
    }

    /// <summary>
    /// Acknowledges with {"BatchId": ...}. A batch sent again with the same BatchId is acknowledged
    /// and not stored again.
    /// </summary>
    public async Task<IResult> SubmitAsync(HttpRequest request)
    {
        using StreamReader reader = new(request.Body);
        string body = await reader.ReadToEndAsync();
        string? batchId = null;
        try
        {
            batchId = JsonNode.Parse(body)?["BatchId"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }
        if (!Guid.TryParse(batchId, out Guid id))
        {
            return Results.BadRequest("A telemetry batch needs a BatchId.");
        }

        string path = Path.Combine(folder, id.ToString("D") + ".json");
        try
        {
            using FileStream file = new(path, FileMode.CreateNew);
            using StreamWriter writer = new(file);
            await writer.WriteAsync(body);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Already stored: acknowledged again.
        }
        return Results.Json(new { BatchId = batchId }, JsonSerializerOptions.Default);
    }

    /// <summary>
    /// Lists the stored batches, oldest first, as a JSON array.
    /// </summary>
    public IResult List()
    {
        IEnumerable<string> batches = Directory.GetFiles(folder, "*.json").OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText);
        return Results.Text("[" + string.Join(",", batches) + "]", "application/json");
    }
}
