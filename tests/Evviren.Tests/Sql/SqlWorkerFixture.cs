using System.Text.Json;
using Evviren.Contracts.Json;
using Evviren.ControlService;
using Evviren.Tests.Support;

namespace Evviren.Tests.Sql;

/// <summary>
/// The stand-in control service, a worker whose AgentSql has one PostgreSQL connection ("main", also
/// the default) and a schema of its own with a five-row items table, shared by one test class.
/// </summary>
public sealed class SqlWorkerFixture : IAsyncLifetime
{
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();

    public PostgresTestSchema Schema { get; } = new();

    public ControlServiceHost Control { get; private set; } = null!;

    public WorkerProcess Worker { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Schema.Execute(
            $"CREATE TABLE {Schema.Name}.items (id int PRIMARY KEY, name text); "
            + $"INSERT INTO {Schema.Name}.items SELECT g, 'item ' || g FROM generate_series(1, 5) g");
        Control = await ControlServiceHost.Start();
        Worker = WorkerProcess.Start(Control.BaseUrl, Control.ApiKey, new
        {
            AgentSql = new
            {
                DefaultConnectionName = "main",
                Connections = new { main = new { ServerType = "Postgres", PostgresTestSchema.ConnectionString } }
            }
        });
    }

    /// <summary>
    /// Queues a job with the payload serialized by the contract options and waits for its end.
    /// </summary>
    public async Task<StubWorkView> RunJob(string jobType, object payload)
    {
        var uuid = await Control.QueueJob(jobType, JsonSerializer.Serialize(payload, JsonOptions));
        return await Control.WaitForJob(uuid, TimeSpan.FromSeconds(60));
    }

    public async Task<StubWorkView> RunCommand(string jobType, object payload)
    {
        var uuid = await Control.QueueTransientCommand(jobType, JsonSerializer.Serialize(payload, JsonOptions));
        return await Control.WaitForCommand(uuid, TimeSpan.FromSeconds(60));
    }

    public T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions)!;

    public Task DisposeAsync()
    {
        Worker?.Dispose();
        Control?.Dispose();
        Schema.Dispose();
        return Task.CompletedTask;
    }
}
