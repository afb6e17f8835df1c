using System.Text.Json;
using Evviren.Agent.Worker.Jobs.Sql;
using Evviren.Contracts.Agent.Jobs.Sql;
using Evviren.Contracts.Agent.TransientCommands;
using Evviren.Contracts.Json;
using Evviren.Contracts.Processes.ExecuteSql;

namespace Evviren.Agent.Worker.TransientCommands;

/// <summary>
/// Runs an ExecuteSqlJobPayload as a transient command and returns the ExecuteSqlJobResult JSON.
/// Only the inline modes run: the others need a lease for attachments or progress, so a payload
/// naming one fails before any statement runs.
/// </summary>
public sealed class ExecuteSqlTransientCommandHandler : IAgentTransientCommandHandler
{
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();
    private readonly ISqlCommandExecutor Executor;

    public ExecuteSqlTransientCommandHandler(ISqlCommandExecutor executor)
    {
        Executor = executor;
    }

    public bool CanHandle(string jobType)
    {
        return jobType is ExecuteSqlJobTypes.Postgres or ExecuteSqlJobTypes.MsSql;
    }

    public async Task<string> Execute(LeaseTransientCommandResponse command, CancellationToken ct)
    {
        var payload = JsonSerializer.Deserialize<ExecuteSqlJobPayload>(command.PayloadJson, JsonOptions)
                      ?? throw new InvalidOperationException($"Transient command {command.CommandUuid} has an empty SQL payload.");
        // Every statement is checked before any runs, so a payload mixing modes runs nothing.
        var leaseNeeding = payload.Statements.FirstOrDefault(statement =>
            statement.ResultMode is not (ExecuteSqlResultMode.InlineText or ExecuteSqlResultMode.InlineJson));
        if (leaseNeeding is not null)
        {
            throw new InvalidOperationException(
                $"SQL statement '{leaseNeeding.Name}' uses result mode {leaseNeeding.ResultMode}, which needs a job lease; transient commands run only InlineText and InlineJson.");
        }

        var results = new Dictionary<string, ExecuteSqlStatementResult>();
        foreach (var statement in payload.Statements)
        {
            // There is no job log here, so the executor is called directly rather than through
            // SqlChunkLoop.ExecuteLogged.
            var result = await Executor.Execute(
                payload.ServerType,
                payload.ConnectionName,
                statement.Sql,
                statement.ResultMode,
                null,
                statement.CommandTimeoutSeconds,
                ct);
            // As in the job handler, a later statement with the same name replaces the earlier
            // result.
            results[statement.Name] = new ExecuteSqlStatementResult(statement.Name, statement.ResultMode, Text: result.Text);
        }

        return JsonSerializer.Serialize(new ExecuteSqlJobResult(results), JsonOptions);
    }
}
