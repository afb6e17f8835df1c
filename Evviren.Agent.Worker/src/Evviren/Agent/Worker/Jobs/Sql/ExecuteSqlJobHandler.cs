/*
 * Executes SQL jobs leased for PostgreSQL or SQL Server. Execute deserializes the payload and
 * sends each statement down one of three paths chosen by its result mode. A single run returns its
 * text inline or uploads it as a text or JSON attachment. A chunked loop uploads each chunk and
 * then a manifest, and an iterative loop only reports progress and returns a JSON summary. Both
 * loops run through SqlChunkLoop with options from CreateLoopOptions, and an optional
 * TotalCountSql query first supplies their progress total.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evviren.Contracts.Agent.Jobs.Attachments;
using Evviren.Contracts.Agent.Jobs.Observations;
using Evviren.Contracts.Agent.Jobs.Sql;
using Evviren.Contracts.Json;
using Evviren.Contracts.Processes.ExecuteSql;

namespace Evviren.Agent.Worker.Jobs.Sql;

/// <summary>
/// Runs an ExecuteSqlJobPayload's statements in order and returns an ExecuteSqlJobResult keyed by
/// statement name; each statement's SQL log text goes to the job log.
/// </summary>
public sealed class ExecuteSqlJobHandler : IAgentJobHandler
{
    private const string TextContentType = "text/plain; charset=utf-8";
    private const string JsonContentType = "application/json; charset=utf-8";
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();
    private readonly ISqlCommandExecutor Executor;

    public ExecuteSqlJobHandler(ISqlCommandExecutor executor)
    {
        Executor = executor;
    }

    public bool CanHandle(string jobType)
    {
        // The job type only selects this handler; the server type used for execution comes from
        // the payload.
        return jobType is ExecuteSqlJobTypes.Postgres or ExecuteSqlJobTypes.MsSql;
    }

    public async Task<object?> Execute(AgentJobExecutionContext context, CancellationToken ct)
    {
        var payload = JsonSerializer.Deserialize<ExecuteSqlJobPayload>(context.Lease.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException($"Job {context.Lease.JobUuid} has an empty SQL payload.");
        // Results are keyed by statement name, so a later statement with the same name overwrites
        // the earlier result.
        var results = new Dictionary<string, ExecuteSqlStatementResult>();
        // Statements run strictly in order, and the first exception ends the job, leaving later
        // statements unrun.
        foreach (var statement in payload.Statements)
        {
            context.JobLog.Write($"SQL '{statement.Name}' ({statement.ResultMode}) starts.");
            // Every mode other than the two looped ones, including inline text and inline JSON,
            // goes through ExecuteSingle.
            results[statement.Name] = statement.ResultMode switch
            {
                ExecuteSqlResultMode.ChunkedJsonAttachments => await ExecuteChunked(context, payload, statement, ct),
                ExecuteSqlResultMode.IterativeJson => await ExecuteIterative(context, payload, statement, ct),
                _ => await ExecuteSingle(context, payload, statement, ct)
            };
        }

        return new ExecuteSqlJobResult(results);
    }

    private async Task<ExecuteSqlStatementResult> ExecuteSingle(
        AgentJobExecutionContext context,
        ExecuteSqlJobPayload payload,
        ExecuteSqlStatementPayload statement,
        CancellationToken ct)
    {
        // A single run binds no parameters, and the result mode decides whether the executor
        // returns tab-separated text or a JSON array.
        var result = await SqlChunkLoop.ExecuteLogged(
            Executor,
            statement.Name,
            payload.ServerType,
            payload.ConnectionName,
            statement.Sql,
            statement.ResultMode,
            null,
            statement.CommandTimeoutSeconds,
            context.JobLog,
            ct);
        // Only the two attachment modes get a content type; for inline modes the null pair keeps
        // the text in the result itself.
        var (contentType, extension) = statement.ResultMode switch
        {
            ExecuteSqlResultMode.TextAttachment => (TextContentType, ".txt"),
            ExecuteSqlResultMode.JsonAttachment => (JsonContentType, ".json"),
            _ => (null, null)
        };

        if (contentType is null)
        {
            return new ExecuteSqlStatementResult(statement.Name, statement.ResultMode, Text: result.Text);
        }

        // For example, a statement named 'orders' in JsonAttachment mode with no FileName uploads
        // 'orders.json'.
        var fileName = statement.FileName ?? statement.Name + extension;
        var upload = await Upload(context, fileName, contentType, Encoding.UTF8.GetBytes(result.Text), statement.AttachmentRole, ct);
        return new ExecuteSqlStatementResult(
            statement.Name,
            statement.ResultMode,
            upload.AttachmentUuid,
            upload.JobAttachmentUuid,
            contentType);
    }

    /// <summary>
    /// Uploads each chunk envelope as its own attachment, reports progress after each, then uploads
    /// the manifest listing every part; the result points at the manifest.
    /// </summary>
    private async Task<ExecuteSqlStatementResult> ExecuteChunked(
        AgentJobExecutionContext context,
        ExecuteSqlJobPayload payload,
        ExecuteSqlStatementPayload statement,
        CancellationToken ct)
    {
        // When chunk options are missing, the defaults of a new ExecuteSqlChunkOptions apply.
        var chunkOptions = statement.ChunkOptions ?? new ExecuteSqlChunkOptions();
        var loopOptions = CreateLoopOptions(payload, statement, chunkOptions);
        var startedAt = DateTimeOffset.UtcNow;
        var total = await ReadTotalCount(context, loopOptions, chunkOptions, ct);
        var parts = new List<ExecuteSqlChunkManifestPart>();
        // rowCount and summary change inside the chunk callback, and the loop awaits each callback
        // before the next run, so updates never overlap.
        var rowCount = 0;
        JsonElement? summary = null;
        var chunkCount = await SqlChunkLoop.Run<ExecuteSqlChunkEnvelope>(
            Executor,
            loopOptions,
            context.JobLog,
            envelope => (envelope.HasMore, envelope.NextCursor),
            async (chunkIndex, envelope, document) =>
            {
                var bytes = Encoding.UTF8.GetBytes(document);
                // D5 pads the index, so with the prefix 'rows' the third chunk is named
                // 'rows-00002.json' and file names sort in chunk order.
                var fileName = $"{chunkOptions.FileNamePrefix}-{chunkIndex:D5}.json";
                // The document is uploaded exactly as the SQL returned it; the envelope is read
                // only for its fields.
                var upload = await Upload(context, fileName, chunkOptions.ContentType, bytes, statement.AttachmentRole, ct);
                // Each part records the cursor range, row count, upload ids, byte size and
                // lowercase hex SHA-256 of the uploaded bytes, so an attachment can be checked
                // against the manifest; null cursors are stored as empty strings.
                parts.Add(new ExecuteSqlChunkManifestPart(
                    chunkIndex,
                    envelope.Cursor ?? "",
                    envelope.NextCursor ?? "",
                    envelope.HasMore,
                    envelope.RowCount,
                    upload.AttachmentUuid,
                    upload.JobAttachmentUuid,
                    fileName,
                    chunkOptions.ContentType,
                    bytes.Length,
                    Convert.ToHexStringLower(SHA256.HashData(bytes)),
                    envelope.Metadata,
                    envelope.Summary));
                rowCount += envelope.RowCount;
                summary = envelope.Summary;
                // Progress compares the rows counted so far with the total, which stays null when
                // there is no TotalCountSql; only the last chunk's summary survives for the
                // manifest.
                await ReportProgress(context, statement, chunkOptions, chunkIndex, rowCount, total, ct);
            },
            ct);

        // chunkCount is the loop's run count, which equals parts.Count because each run adds
        // exactly one part.
        var manifest = new ExecuteSqlChunkManifest(
            ExecuteSqlChunkSchemas.ManifestV1,
            statement.Name,
            payload.ServerType,
            payload.ConnectionName,
            loopOptions.RunId,
            startedAt,
            DateTimeOffset.UtcNow,
            chunkOptions.ChunkSize,
            chunkCount,
            rowCount,
            parts,
            summary);
        // The manifest is uploaded last; if a chunk fails midway, the earlier chunk attachments
        // stay uploaded with no manifest.
        var manifestUpload = await Upload(
            context,
            $"{chunkOptions.FileNamePrefix}-manifest.json",
            JsonContentType,
            JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions),
            statement.AttachmentRole,
            ct);
        return new ExecuteSqlStatementResult(
            statement.Name,
            statement.ResultMode,
            manifestUpload.AttachmentUuid,
            manifestUpload.JobAttachmentUuid,
            JsonContentType);
    }

    /// <summary>
    /// Loops over iteration envelopes with no attachments, reporting progress after each; Text
    /// holds the ExecuteSqlIterationResult.
    /// </summary>
    private async Task<ExecuteSqlStatementResult> ExecuteIterative(
        AgentJobExecutionContext context,
        ExecuteSqlJobPayload payload,
        ExecuteSqlStatementPayload statement,
        CancellationToken ct)
    {
        var chunkOptions = statement.ChunkOptions ?? new ExecuteSqlChunkOptions();
        var loopOptions = CreateLoopOptions(payload, statement, chunkOptions);
        var startedAt = DateTimeOffset.UtcNow;
        var total = await ReadTotalCount(context, loopOptions, chunkOptions, ct);
        // processed sums each envelope's ProcessedCount; documents are not kept, only the last
        // envelope for its metadata and summary.
        var processed = 0;
        ExecuteSqlIterationEnvelope? last = null;
        var iterationCount = await SqlChunkLoop.Run<ExecuteSqlIterationEnvelope>(
            Executor,
            loopOptions,
            context.JobLog,
            envelope => (envelope.HasMore, envelope.NextCursor),
            async (chunkIndex, envelope, _) =>
            {
                processed += envelope.ProcessedCount;
                last = envelope;
                await ReportProgress(context, statement, chunkOptions, chunkIndex, processed, total, ct);
            },
            ct);

        // For example, one iteration whose envelope reports 50 processed with HasMore false
        // records 1 iteration and 50 processed.
        var result = new ExecuteSqlIterationResult(
            ExecuteSqlIterationSchemas.ResultV1,
            statement.Name,
            payload.ServerType,
            payload.ConnectionName,
            loopOptions.RunId,
            startedAt,
            DateTimeOffset.UtcNow,
            chunkOptions.ChunkSize,
            iterationCount,
            processed,
            last?.Metadata,
            last?.Summary);
        // The iteration result is returned inline as JSON text, and nothing is uploaded.
        return new ExecuteSqlStatementResult(
            statement.Name,
            statement.ResultMode,
            ContentType: JsonContentType,
            Text: JsonSerializer.Serialize(result, JsonOptions));
    }

    /// <summary>
    /// Each call draws a new RunId, so all chunk runs of one statement bind the same id while each
    /// statement gets its own; LimitName keeps its default.
    /// </summary>
    private static SqlChunkLoopOptions CreateLoopOptions(
        ExecuteSqlJobPayload payload,
        ExecuteSqlStatementPayload statement,
        ExecuteSqlChunkOptions chunkOptions)
    {
        return new SqlChunkLoopOptions(
            statement.Name,
            payload.ServerType,
            payload.ConnectionName,
            statement.Sql,
            statement.CommandTimeoutSeconds,
            Guid.NewGuid(),
            chunkOptions.ChunkSize,
            chunkOptions.MaxChunks,
            chunkOptions.InitialCursor,
            chunkOptions.CursorParameterName,
            chunkOptions.ChunkSizeParameterName,
            chunkOptions.ChunkIndexParameterName,
            chunkOptions.RunIdParameterName);
    }

    /// <summary>
    /// The progress total from TotalCountSql (a single number in its first column), or null when
    /// none is given.
    /// </summary>
    private async Task<long?> ReadTotalCount(
        AgentJobExecutionContext context,
        SqlChunkLoopOptions loopOptions,
        ExecuteSqlChunkOptions chunkOptions,
        CancellationToken ct)
    {
        // A blank or missing TotalCountSql leaves progress without a total.
        if (string.IsNullOrWhiteSpace(chunkOptions.TotalCountSql))
        {
            return null;
        }

        // The count query reuses the loop's connection and timeout but binds no parameters, and '
        // total' is added to its name in the log.
        var text = await SqlChunkLoop.ExecuteDocument(
            Executor,
            loopOptions with { Name = loopOptions.Name + " total", Sql = chunkOptions.TotalCountSql },
            new Dictionary<string, object?>(),
            context.JobLog,
            ct);
        // The first-column text must parse as a whole number: a count query returning 1200 gives
        // '1200', while a JSON document throws.
        return long.TryParse(text, out var total)
            ? total
            : throw new InvalidOperationException(
                $"TotalCountSql of '{loopOptions.Name}' returned '{text}', not a number.");
    }

    private static Task ReportProgress(
        AgentJobExecutionContext context,
        ExecuteSqlStatementPayload statement,
        ExecuteSqlChunkOptions chunkOptions,
        int chunkIndex,
        long current,
        long? total,
        CancellationToken ct)
    {
        // chunkIndex is zero-based, so the message after the first run reads 'Chunk 1 done.'
        return context.Observations.Report(
            [
                new ReportProcessObservationItem(
                    "progress",
                    statement.Name,
                    chunkOptions.ProgressTitle ?? statement.Name,
                    $"Chunk {chunkIndex + 1} done.",
                    current,
                    total,
                    chunkOptions.ProgressUnit,
                    IsCurrent: true)
            ],
            ct);
    }

    private static async Task<UploadJobAttachmentResponse> Upload(
        AgentJobExecutionContext context,
        string fileName,
        string contentType,
        byte[] content,
        string role,
        CancellationToken ct)
    {
        using var stream = new MemoryStream(content);
        return await context.ApiClient.UploadAttachment(
            context.Lease.LeaseUuid,
            context.Lease.LeaseToken,
            fileName,
            contentType,
            stream,
            ct,
            role);
    }
}
