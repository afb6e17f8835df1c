/*
 * Mutable settings for running SQL: server type, SQL text, and an optional connection name and
 * target agent.
 */
using Evviren.Contracts.Agent.Jobs.Sql;

namespace Evviren.Contracts.Processes.ExecuteSql;

public sealed class ExecuteSqlProcessParameters
{
    public ExecuteSqlServerType ServerType { get; set; }

    public string? ConnectionName { get; set; }

    public string Sql { get; set; }

    public Guid? TargetAgentUuid { get; set; }
}
