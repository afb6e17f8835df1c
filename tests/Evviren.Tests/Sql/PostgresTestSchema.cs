using Npgsql;

namespace Evviren.Tests.Sql;

/// <summary>
/// A schema of its own on the test PostgreSQL server (EVVIREN_TEST_PG), dropped with everything in
/// it on Dispose.
/// </summary>
public sealed class PostgresTestSchema : IDisposable
{
    public static string ConnectionString { get; } =
        Environment.GetEnvironmentVariable("EVVIREN_TEST_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres";

    public string Name { get; } = "t_" + Guid.NewGuid().ToString("N")[..12];

    public PostgresTestSchema()
    {
        Execute($"CREATE SCHEMA {Name}");
    }

    public void Execute(string sql)
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Execute($"DROP SCHEMA IF EXISTS {Name} CASCADE");
    }
}
