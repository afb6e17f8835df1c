/*
 * Gathers the statement results in a read-only dictionary with string keys.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public sealed record ExecuteSqlJobResult(
    IReadOnlyDictionary<string, ExecuteSqlStatementResult> Results);
