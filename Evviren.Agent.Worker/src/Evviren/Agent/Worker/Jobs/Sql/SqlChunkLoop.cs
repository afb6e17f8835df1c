using System.Text.Json;
using Evviren.Contracts.Agent.Jobs.Sql;
using Evviren.Contracts.Json;

namespace Evviren.Agent.Worker.Jobs.Sql;

/// <summary>
/// The loop shared by chunked and iterative SQL: runs the statement once per chunk with the run id,
/// chunk size, chunk index and cursor, reads the one JSON document it returns as TEnvelope, hands it
/// on, and feeds its NextCursor to the next run until HasMore is false.
/// </summary>
public static class SqlChunkLoop
{
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();

    /// <summary>
    /// Returns the number of runs. Reaching MaxChunks runs with more to come fails; each run's SQL
    /// log text goes to the job log.
    /// </summary>
    public static async Task<int> Run<TEnvelope>(
        ISqlCommandExecutor executor,
        SqlChunkLoopOptions options,
        AgentJobLog jobLog,
        Func<TEnvelope, (bool HasMore, string? NextCursor)> position,
        Func<int, TEnvelope, string, Task> onChunk,
        CancellationToken ct)
    {
        var cursor = options.InitialCursor;
        for (var chunkIndex = 0; ; chunkIndex++)
        {
            if (chunkIndex >= options.MaxChunks)
            {
                throw new InvalidOperationException(
                    $"SQL loop '{options.Name}' reached {options.LimitName} ({options.MaxChunks} runs) with more to come.");
            }

            var parameters = new Dictionary<string, object?>
            {
                [options.RunIdParameterName] = options.RunId,
                [options.ChunkSizeParameterName] = options.ChunkSize,
                [options.ChunkIndexParameterName] = chunkIndex,
                [options.CursorParameterName] = cursor
            };

            var document = await ExecuteDocument(executor, options, parameters, jobLog, ct);
            var envelope = Deserialize<TEnvelope>(document, $"{options.Name} chunk {chunkIndex}");
            await onChunk(chunkIndex, envelope, document);

            var (hasMore, nextCursor) = position(envelope);
            if (!hasMore)
            {
                return chunkIndex + 1;
            }

            cursor = nextCursor;
        }
    }

    /// <summary>
    /// Runs a statement once with the given parameters and returns the JSON document in its first
    /// column, writing the SQL log text to the job log.
    /// </summary>
    public static async Task<string> ExecuteDocument(
        ISqlCommandExecutor executor,
        SqlChunkLoopOptions options,
        IReadOnlyDictionary<string, object?> parameters,
        AgentJobLog jobLog,
        CancellationToken ct)
    {
        var result = await ExecuteLogged(
            executor,
            options.Name,
            options.ServerType,
            options.ConnectionName,
            options.Sql,
            ExecuteSqlResultMode.IterativeJson,
            parameters,
            options.CommandTimeoutSeconds,
            jobLog,
            ct);
        return result.Text;
    }

    /// <summary>
    /// Runs a statement once and writes its SQL log text to the job log, also when it fails.
    /// </summary>
    public static async Task<SqlExecutionResult> ExecuteLogged(
        ISqlCommandExecutor executor,
        string name,
        ExecuteSqlServerType serverType,
        string? connectionName,
        string sql,
        ExecuteSqlResultMode resultMode,
        IReadOnlyDictionary<string, object?>? parameters,
        int? commandTimeoutSeconds,
        AgentJobLog jobLog,
        CancellationToken ct)
    {
        SqlExecutionResult result;
        try
        {
            result = await executor.Execute(serverType, connectionName, sql, resultMode, parameters, commandTimeoutSeconds, ct);
        }
        catch (ExecuteSqlFailedException exception)
        {
            WriteLog(jobLog, name, exception.LogText);
            throw;
        }

        WriteLog(jobLog, name, result.LogText);
        return result;
    }

    /// <summary>
    /// Reads a JSON document returned by SQL; a blank or null document fails, naming its source.
    /// </summary>
    public static T Deserialize<T>(string document, string source)
    {
        if (string.IsNullOrWhiteSpace(document))
        {
            throw new InvalidOperationException($"SQL '{source}' returned no JSON document.");
        }

        return JsonSerializer.Deserialize<T>(document, JsonOptions)
               ?? throw new InvalidOperationException($"SQL '{source}' returned a null JSON document.");
    }

    /// <summary>
    /// Writes a statement's SQL log text to the job log when there is any.
    /// </summary>
    public static void WriteLog(AgentJobLog jobLog, string name, string logText)
    {
        if (!string.IsNullOrWhiteSpace(logText))
        {
            jobLog.Write($"SQL '{name}' messages:{Environment.NewLine}{logText.TrimEnd()}");
        }
    }
}
