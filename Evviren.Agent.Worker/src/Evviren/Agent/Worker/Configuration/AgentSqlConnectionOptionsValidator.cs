/*
 * Checks AgentSqlConnectionOptions as a whole and gathers every problem into one failure, so a bad
 * section reports all missing connection strings and an unknown default name together rather than
 * only the first one found.
 */
using Microsoft.Extensions.Options;

namespace Evviren.Agent.Worker.Configuration;

/// <summary>
/// Stops start-up when a connection has no connection string or the default name names no
/// connection.
/// </summary>
public sealed class AgentSqlConnectionOptionsValidator : IValidateOptions<AgentSqlConnectionOptions>
{
    public ValidateOptionsResult Validate(string? name, AgentSqlConnectionOptions options)
    {
        var failures = new List<string>();
        // A blank or whitespace-only string counts as missing, and the message uses the
        // configuration path so the key to fix is named.
        foreach (var (connectionName, connection) in options.Connections)
        {
            if (string.IsNullOrWhiteSpace(connection.ConnectionString))
            {
                failures.Add($"AgentSql:Connections:{connectionName}:ConnectionString is missing.");
            }
        }

        // An unset default passes here, but then every payload must name its connection or the
        // executor throws when resolving it.
        if (!string.IsNullOrWhiteSpace(options.DefaultConnectionName)
            && !options.Connections.ContainsKey(options.DefaultConnectionName))
        {
            failures.Add(
                $"AgentSql:DefaultConnectionName '{options.DefaultConnectionName}' names no connection in AgentSql:Connections.");
        }

        return failures.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(failures);
    }
}
