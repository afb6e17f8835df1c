using Evviren.Contracts.Agent.Jobs.Sql;

namespace Evviren.Agent.Worker.Configuration;

/// <summary>
/// The AgentSql section: named SQL connections and the name used when a payload leaves
/// ConnectionName empty.
/// </summary>
public sealed class AgentSqlConnectionOptions
{
    public string? DefaultConnectionName { get; set; }

    /// <summary>
    /// Connections by name; names match case-insensitively, as configuration keys do.
    /// </summary>
    public Dictionary<string, AgentSqlConnection> Connections { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One named connection: the server type it serves and its connection string.
/// </summary>
public sealed class AgentSqlConnection
{
    public ExecuteSqlServerType ServerType { get; set; }

    public string ConnectionString { get; set; } = "";
}
