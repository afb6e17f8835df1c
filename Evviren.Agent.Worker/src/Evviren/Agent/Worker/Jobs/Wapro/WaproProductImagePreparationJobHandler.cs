using System.Text.Json;
using Evviren.Agent.Worker.Jobs.Sql;
using Evviren.Contracts.Agent.Jobs.Observations;
using Evviren.Contracts.Agent.Jobs.Sql;
using Evviren.Contracts.Agent.Jobs.Wapro;
using Evviren.Contracts.Json;

namespace Evviren.Agent.Worker.Jobs.Wapro;

/// <summary>
/// Prepares product images in three SQL steps under one new RunId: InitializeSql indexes the
/// source, PrepareChunkSql runs chunk after chunk through the shared SQL loop (MaxIterations at
/// most), and ReconcileSql cleans up. A progress observation follows each chunk.
/// </summary>
public sealed class WaproProductImagePreparationJobHandler : IAgentJobHandler
{
    private const string ProgressUnit = "rows";
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();
    private readonly ISqlCommandExecutor Executor;

    public WaproProductImagePreparationJobHandler(ISqlCommandExecutor executor)
    {
        Executor = executor;
    }

    public bool CanHandle(string jobType)
    {
        return jobType == WaproProductImagePreparationJobTypes.Prepare;
    }

    public async Task<object?> Execute(AgentJobExecutionContext context, CancellationToken ct)
    {
        var payload = JsonSerializer.Deserialize<WaproProductImagePreparationJobPayload>(context.Lease.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException($"Job {context.Lease.JobUuid} has an empty image preparation payload.");
        // One RunId ties all three steps together; it is passed as RunId to InitializeSql and
        // ReconcileSql and set in the loop options for the chunks.
        var runId = Guid.NewGuid();
        // MaxIterations takes the place that the SQL handler fills with MaxChunks.
        var loopOptions = new SqlChunkLoopOptions(
            "PrepareChunkSql",
            payload.ServerType,
            payload.ConnectionName,
            payload.PrepareChunkSql,
            payload.CommandTimeoutSeconds,
            runId,
            payload.ChunkSize,
            payload.MaxIterations,
            LimitName: "MaxIterations");

        // InitializeSql runs before any chunk, and its ImageCount becomes the total of every
        // progress snapshot.
        var sourceIndex = SqlChunkLoop.Deserialize<WaproProductImagePreparationSourceIndexResult>(
            await SqlChunkLoop.ExecuteDocument(
                Executor,
                loopOptions with { Name = "InitializeSql", Sql = payload.InitializeSql },
                new Dictionary<string, object?> { ["RunId"] = runId, ["ChunkSize"] = payload.ChunkSize },
                context.JobLog,
                ct),
            "InitializeSql");

        var rowsRead = 0;
        var metrics = new Dictionary<string, long>();
        JsonElement? lastMetadata = null;
        var iterationCount = await SqlChunkLoop.Run<ExecuteSqlIterationEnvelope>(
            Executor,
            loopOptions,
            context.JobLog,
            envelope => (envelope.HasMore, envelope.NextCursor),
            async (chunkIndex, envelope, _) =>
            {
                rowsRead += envelope.ProcessedCount;
                // Summary numbers are summed across chunks; metadata keeps only the last chunk's.
                AddMetrics(metrics, envelope.Summary);
                lastMetadata = envelope.Metadata;
                var progress = Snapshot("Prepare", $"Chunk {chunkIndex + 1} prepared.", rowsRead, sourceIndex, metrics);
                await context.Observations.Report(
                    [
                        new ReportProcessObservationItem(
                            "progress",
                            WaproProductImagePreparationJobTypes.Prepare,
                            "Product images",
                            progress.Message,
                            progress.Current,
                            progress.Total,
                            progress.Unit,
                            JsonSerializer.Serialize(progress, JsonOptions),
                            IsCurrent: true)
                    ],
                    ct);
            },
            ct);

        // ReconcileSql runs only when the chunk loop ends without throwing; a failed chunk skips
        // it.
        var reconcile = SqlChunkLoop.Deserialize<WaproProductImagePreparationReconcileResult>(
            await SqlChunkLoop.ExecuteDocument(
                Executor,
                loopOptions with { Name = "ReconcileSql", Sql = payload.ReconcileSql },
                new Dictionary<string, object?> { ["RunId"] = runId },
                context.JobLog,
                ct),
            "ReconcileSql");

        // For example, 12 chunks and 3 removed gives the message "12 chunks prepared, 3 removed.".
        return new WaproProductImagePreparationJobResult(
            runId,
            sourceIndex,
            iterationCount,
            rowsRead,
            metrics,
            ToStrings(lastMetadata),
            reconcile,
            Snapshot("Completed", $"{iterationCount} chunks prepared, {reconcile.Removed} removed.", rowsRead, sourceIndex, metrics));
    }

    /// <summary>
    /// The run's progress so far; the total is the source index's image count.
    /// </summary>
    private static AgentJobProgressSnapshot Snapshot(
        string phase,
        string message,
        long current,
        WaproProductImagePreparationSourceIndexResult sourceIndex,
        Dictionary<string, long> metrics)
    {
        return new AgentJobProgressSnapshot(
            AgentJobProgressSnapshot.SchemaV1,
            phase,
            message,
            current,
            sourceIndex.ImageCount,
            ProgressUnit,
            new Dictionary<string, long>(metrics));
    }

    /// <summary>
    /// Adds a summary's whole-number values to the metrics by name; other values are skipped.
    /// </summary>
    private static void AddMetrics(Dictionary<string, long> metrics, JsonElement? summary)
    {
        // A null or non-object summary adds nothing.
        if (summary is not { ValueKind: JsonValueKind.Object } values)
        {
            return;
        }

        foreach (var property in values.EnumerateObject())
        {
            // TryGetInt64 rejects fractions and values outside long. For example,
            // {"copied":3,"ratio":0.5,"note":"x"} adds 3 to "copied" only.
            if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt64(out var value))
            {
                // A name seen for the first time starts from zero.
                metrics[property.Name] = metrics.GetValueOrDefault(property.Name) + value;
            }
        }
    }

    /// <summary>
    /// A metadata object's values as strings: string values as they are, others as their JSON text.
    /// </summary>
    private static Dictionary<string, string> ToStrings(JsonElement? metadata)
    {
        var values = new Dictionary<string, string>();
        if (metadata is { ValueKind: JsonValueKind.Object } properties)
        {
            foreach (var property in properties.EnumerateObject())
            {
                // For example, {"source":"db","batch":7} gives "db" without quotes and "7".
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()!
                    : property.Value.GetRawText();
            }
        }

        return values;
    }
}
