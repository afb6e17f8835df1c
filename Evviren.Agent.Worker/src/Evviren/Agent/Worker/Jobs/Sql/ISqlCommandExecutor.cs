using Evviren.Contracts.Agent.Jobs.Sql;

namespace Evviren.Agent.Worker.Jobs.Sql;

/// <summary>
/// Runs SQL against a connection chosen by its configured name and server type, returning results
/// in the requested mode. Parameters are bound by name; an empty connection name means the default.
/// </summary>
public interface ISqlCommandExecutor
{
    Task<SqlExecutionResult> Execute(
        ExecuteSqlServerType serverType,
        string? connectionName,
        string sql,
        ExecuteSqlResultMode resultMode,
        IReadOnlyDictionary<string, object?>? parameters,
        int? commandTimeoutSeconds,
        CancellationToken ct);
}
