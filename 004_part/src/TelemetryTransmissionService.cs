/// <summary>
/// Long-running telemetry owner that separates SQLite outbox access from HTTP transmission.
/// </summary>
public sealed class TelemetryTransmissionService
{
    /// <summary>
    /// Limits how many batches one TransmitAsync call sends; reaching the limit makes the call
    /// return false.
    /// </summary>
    private const int MaximumBatchesPerCycle = 100;
    private readonly string endpointUrl;
    private readonly PendingTelemetryBatchStore pendingBatchStore;
    private readonly TelemetryClient telemetryClient;
    private readonly TelemetryOutboxReader telemetryOutboxReader;

    public TelemetryTransmissionService(
        string endpointUrl,
        TelemetryOutboxReader telemetryOutboxReader,
        PendingTelemetryBatchStore pendingBatchStore,
        TelemetryClient telemetryClient)
    {
        this.endpointUrl = endpointUrl;
        this.telemetryOutboxReader = telemetryOutboxReader;
        this.pendingBatchStore = pendingBatchStore;
        this.telemetryClient = telemetryClient;
    }

    public async Task<bool> TransmitAsync(DateTimeOffset completedBeforeUtc, CancellationToken cancellationToken)
    {
        bool transmittedAny = false;
        for (int batchNumber = 0; batchNumber < MaximumBatchesPerCycle; batchNumber++)
        {
            TelemetryBatch batch;
            string body;
            // A pending batch left on disk by an earlier unacknowledged send is resent with its
            // stored body before any new rows are read.
            if (!pendingBatchStore.TryLoad(out TelemetryBatch? pending, out body))
            {
                batch = telemetryOutboxReader.CreateBatch(completedBeforeUtc);
                // After at least one acknowledged batch, an empty batch ends the cycle without
                // being sent. On the first iteration an empty batch is still saved and sent.
                if (transmittedAny && batch.RecordCount == 0)
                {
                    return true;
                }
                // Stored before sending, so a failed or interrupted send leaves the same batch and
                // body to be resent on the next call.
                body = pendingBatchStore.Save(batch);
            }
            else
            {
                batch = pending ?? throw new InvalidOperationException("The pending telemetry batch could not be loaded.");
            }

            if (!await telemetryClient.SendAsync(endpointUrl, batch, body, cancellationToken))
            {
                // The pending batch stays on disk, so the next call resends it.
                return false;
            }

            // Rows are removed before the pending file is deleted. If the process stops in
            // between, the resent batch's removal matches no rows.
            telemetryOutboxReader.RemoveAcknowledged(batch);
            pendingBatchStore.Delete();
            FirstStrikeLogger.WriteLine("TelemetryManager", $"Telemetry batch {batch.BatchId} acknowledged with {batch.RecordCount} records.", writeToConsole: true);

            // An acknowledged empty batch means no rows before the cutoff remained, so the cycle
            // ends with success.
            if (batch.RecordCount == 0)
            {
                return true;
            }
            transmittedAny = true;
        }

        FirstStrikeLogger.WriteLine("TelemetryManager", $"Transmission cycle reached its {MaximumBatchesPerCycle}-batch safety limit.", writeToConsole: true);
        return false;
    }
}
