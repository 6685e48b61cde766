using System.Text;
using System.Text.Json;

/// <summary>
/// Posts a batch body to the telemetry endpoint.
/// </summary>
public sealed class TelemetryClient
{
    private readonly HttpClient httpClient;

    public TelemetryClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <summary>
    /// True only when the endpoint answers with success and echoes the batch's BatchId. Failures
    /// are logged and return false; cancellation through cancellationToken is thrown.
    /// </summary>
    public async Task<bool> SendAsync(string endpointUrl, TelemetryBatch batch, string body, CancellationToken cancellationToken)
    {
        try
        {
            using StringContent content = new(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await httpClient.PostAsync(endpointUrl, content, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                FirstStrikeLogger.WriteLine("TelemetryManager", $"Telemetry batch {batch.BatchId} was refused: {(int)response.StatusCode}.", writeToConsole: true);
                return false;
            }
            using JsonDocument acknowledgement = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return acknowledgement.RootElement.TryGetProperty("BatchId", out JsonElement batchId) && batchId.GetString() == batch.BatchId;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            FirstStrikeLogger.WriteLine("TelemetryManager", $"Telemetry batch {batch.BatchId} could not be sent: {ex.Message}", writeToConsole: true);
            return false;
        }
    }
}
