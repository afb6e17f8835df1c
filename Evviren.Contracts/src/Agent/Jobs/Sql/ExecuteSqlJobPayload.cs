/*
 * Bundles SQL statements to run against one named connection of a given server type.
 */
namespace Evviren.Contracts.Agent.Jobs.Sql;

public sealed record ExecuteSqlJobPayload(
    ExecuteSqlServerType ServerType,
    string ConnectionName,
    IReadOnlyList<ExecuteSqlStatementPayload> Statements);
