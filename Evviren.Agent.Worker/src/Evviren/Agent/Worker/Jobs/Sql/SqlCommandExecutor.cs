using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Evviren.Agent.Worker.Configuration;
using Evviren.Contracts.Agent.Jobs.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Evviren.Agent.Worker.Jobs.Sql;

/// <summary>
/// Runs SQL on a configured PostgreSQL (Npgsql) or SQL Server (SqlClient) connection, opening one
/// connection per call. Server messages (PostgreSQL notices, SQL Server PRINT and info messages)
/// are collected as the log text. Text modes give tab-separated result sets, JSON modes the first
/// result set as an array of objects, and the chunk modes the first column of the first result set
/// with its rows joined (SQL Server splits FOR JSON output across rows).
/// </summary>
public sealed class SqlCommandExecutor : ISqlCommandExecutor
{
    private readonly IOptionsMonitor<AgentSqlConnectionOptions> Options;

    public SqlCommandExecutor(IOptionsMonitor<AgentSqlConnectionOptions> options)
    {
        Options = options;
    }

    public async Task<SqlExecutionResult> Execute(
        ExecuteSqlServerType serverType,
        string? connectionName,
        string sql,
        ExecuteSqlResultMode resultMode,
        IReadOnlyDictionary<string, object?>? parameters,
        int? commandTimeoutSeconds,
        CancellationToken ct)
    {
        var (name, connectionString) = ResolveConnection(serverType, connectionName);
        var log = new StringBuilder();
        await using var connection = CreateConnection(serverType, connectionString, log);
        try
        {
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            if (commandTimeoutSeconds is { } timeout)
            {
                command.CommandTimeout = timeout;
            }

            foreach (var (parameterName, value) in parameters ?? new Dictionary<string, object?>())
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@" + parameterName;
                parameter.Value = value ?? DBNull.Value;
                if (value is null)
                {
                    // An untyped null leaves the server unable to infer the parameter's type.
                    parameter.DbType = DbType.String;
                }

                command.Parameters.Add(parameter);
            }

            await using var reader = await command.ExecuteReaderAsync(ct);
            var text = resultMode switch
            {
                ExecuteSqlResultMode.InlineText or ExecuteSqlResultMode.TextAttachment => await ReadText(reader, ct),
                ExecuteSqlResultMode.InlineJson or ExecuteSqlResultMode.JsonAttachment => await ReadJson(reader, ct),
                ExecuteSqlResultMode.ChunkedJsonAttachments or ExecuteSqlResultMode.IterativeJson => await ReadFirstColumn(reader, ct),
                _ => throw new InvalidOperationException($"SQL result mode '{resultMode}' is not supported.")
            };

            // Drains any later statements so their messages and errors surface here.
            while (await reader.NextResultAsync(ct))
            {
            }

            return new SqlExecutionResult(text, log.ToString());
        }
        catch (DbException exception)
        {
            throw new ExecuteSqlFailedException(
                $"SQL failed on {serverType} connection '{name}': {exception.Message}",
                log.ToString(),
                exception);
        }
    }

    private (string Name, string ConnectionString) ResolveConnection(ExecuteSqlServerType serverType, string? connectionName)
    {
        var options = Options.CurrentValue;
        var name = string.IsNullOrWhiteSpace(connectionName) ? options.DefaultConnectionName : connectionName;
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException(
                "No SQL connection name was given and AgentSql:DefaultConnectionName is not set.");
        }

        if (!options.Connections.TryGetValue(name, out var connection))
        {
            throw new InvalidOperationException($"SQL connection '{name}' is not configured in AgentSql:Connections.");
        }

        if (connection.ServerType != serverType)
        {
            throw new InvalidOperationException(
                $"SQL connection '{name}' is configured for {connection.ServerType}, not {serverType}.");
        }

        return (name, connection.ConnectionString);
    }

    private static DbConnection CreateConnection(ExecuteSqlServerType serverType, string connectionString, StringBuilder log)
    {
        if (serverType == ExecuteSqlServerType.MsSql)
        {
            var sqlConnection = new SqlConnection(connectionString);
            sqlConnection.InfoMessage += (_, e) =>
            {
                lock (log)
                {
                    log.AppendLine(e.Message);
                }
            };

            return sqlConnection;
        }

        var npgsqlConnection = new NpgsqlConnection(connectionString);
        npgsqlConnection.Notice += (_, e) =>
        {
            lock (log)
            {
                log.AppendLine($"{e.Notice.Severity}: {e.Notice.MessageText}");
            }
        };

        return npgsqlConnection;
    }

    /// <summary>
    /// Every result set with columns: a header line of column names, then a line per row, values
    /// tab-separated; result sets are separated by an empty line.
    /// </summary>
    private static async Task<string> ReadText(DbDataReader reader, CancellationToken ct)
    {
        var text = new StringBuilder();
        do
        {
            if (reader.FieldCount == 0)
            {
                continue;
            }

            if (text.Length > 0)
            {
                text.AppendLine();
            }

            var values = new string[reader.FieldCount];
            for (var index = 0; index < values.Length; index++)
            {
                values[index] = reader.GetName(index);
            }

            text.AppendLine(string.Join('\t', values));
            while (await reader.ReadAsync(ct))
            {
                for (var index = 0; index < values.Length; index++)
                {
                    values[index] = Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture) ?? "";
                }

                text.AppendLine(string.Join('\t', values));
            }
        }
        while (await reader.NextResultAsync(ct));

        return text.ToString();
    }

    /// <summary>
    /// The rows of the first result set with columns as a JSON array of objects keyed by column
    /// name; no result set gives an empty array.
    /// </summary>
    private static async Task<string> ReadJson(DbDataReader reader, CancellationToken ct)
    {
        using var stream = new MemoryStream();
        await using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartArray();
            if (await MoveToResultSet(reader, ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    writer.WriteStartObject();
                    for (var index = 0; index < reader.FieldCount; index++)
                    {
                        writer.WritePropertyName(reader.GetName(index));
                        var value = reader.GetValue(index);
                        if (value is DBNull)
                        {
                            writer.WriteNullValue();
                        }
                        else
                        {
                            JsonSerializer.Serialize(writer, value, value.GetType());
                        }
                    }

                    writer.WriteEndObject();
                }
            }

            writer.WriteEndArray();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The first column of the first result set with columns, its rows joined without separators.
    /// </summary>
    private static async Task<string> ReadFirstColumn(DbDataReader reader, CancellationToken ct)
    {
        var text = new StringBuilder();
        if (await MoveToResultSet(reader, ct))
        {
            while (await reader.ReadAsync(ct))
            {
                text.Append(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Skips statements that return no columns; false when no result set has any.
    /// </summary>
    private static async Task<bool> MoveToResultSet(DbDataReader reader, CancellationToken ct)
    {
        while (reader.FieldCount == 0)
        {
            if (!await reader.NextResultAsync(ct))
            {
                return false;
            }
        }

        return true;
    }
}
