/*
 * Each test starts a control service host and a separate worker process pointed at its base URL
 * and API key, queues work through the host, then waits for that job or command to settle. The
 * host and worker are disposed by using declarations when each test ends. Extra worker
 * configuration, such as SQL connections, is passed as an anonymous object.
 */
using System.Text.Json;
using Evviren.Contracts.Processes.ExecuteSql;
using Evviren.Contracts.Processes.TestPingParallel;
using Evviren.ControlService;
using Evviren.Tests.Sql;
using Evviren.Tests.Support;

namespace Evviren.Tests.Worker;

/// <summary>
/// Jobs run by the worker process against the stand-in control service.
/// </summary>
public sealed class WorkerJobTests
{
    /// <summary>
    /// Shared limit for every wait, so a stuck worker fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Ping_jobs_complete_with_their_payload_and_leave_a_job_log()
    {
        await using var service = await ControlServiceHost.Start();
        using var worker = WorkerProcess.Start(service.BaseUrl, service.ApiKey);

        foreach (var jobType in new[] { TestPingParallelJobTypes.PingA, TestPingParallelJobTypes.PingB, TestPingParallelJobTypes.Aggregate })
        {
            // With $$, only double braces interpolate, so the single braces stay literal JSON:
            // {"from":"<jobType>"}.
            var payload = $$"""{"from":"{{jobType}}"}""";
            var job = await service.WaitForJob(await service.QueueJob(jobType, payload), Timeout);

            Assert.Equal(StubWorkState.Completed, job.State);
            using var result = JsonDocument.Parse(job.ResultJson!);
            Assert.Equal(jobType, result.RootElement.GetProperty("jobType").GetString());
            // The result echoes the payload as a string, so the check compares the exact text.
            Assert.Equal(payload, result.RootElement.GetProperty("payload").GetString());

            // The "N" format gives 32 hex digits without hyphens; exactly one log file must end
            // with that id.
            var log = Assert.Single(Directory.GetFiles(worker.JobLogsPath, $"*{job.Uuid:N}.log"));
            Assert.Contains($"Job {job.Uuid} of type {jobType} leased", File.ReadAllText(log));
        }
    }

    [Fact]
    public async Task Work_of_a_type_no_handler_accepts_fails_naming_the_type()
    {
        await using var service = await ControlServiceHost.Start();
        using var worker = WorkerProcess.Start(service.BaseUrl, service.ApiKey);

        var job = await service.WaitForJob(await service.QueueJob("Test.Nobody", "{}"), Timeout);
        // Transient commands take the same handler lookup as jobs, so both must fail and name
        // their type.
        var command = await service.WaitForCommand(await service.QueueTransientCommand("Test.NobodyEither", "{}"), Timeout);

        Assert.Equal(StubWorkState.Failed, job.State);
        Assert.Contains("Test.Nobody", job.ErrorMessage);
        Assert.Equal(StubWorkState.Failed, command.State);
        Assert.Contains("Test.NobodyEither", command.ErrorMessage);
    }

    [Fact]
    public async Task A_job_that_outlives_its_lease_has_it_renewed()
    {
        // The 2-second lease is shorter than the 3-second pg_sleep below, so the job can only
        // complete if its lease is renewed.
        await using var service = await ControlServiceHost.Start(leaseSeconds: 2);
        using var worker = WorkerProcess.Start(service.BaseUrl, service.ApiKey, new
        {
            AgentSql = new
            {
                DefaultConnectionName = "main",
                Connections = new { main = new { ServerType = "Postgres", ConnectionString = PostgresTestSchema.ConnectionString } }
            }
        });
        var payload = """{"statements":[{"name":"slow","sql":"select pg_sleep(3)","resultMode":"InlineText"}]}""";

        var job = await service.WaitForJob(await service.QueueJob(ExecuteSqlJobTypes.Postgres, payload), Timeout);

        Assert.True(job.State == StubWorkState.Completed, job.ErrorMessage);
        // A count of 1 shows the job was never leased again after expiring.
        Assert.Equal(1, job.LeaseCount);
        Assert.True(job.LeaseRenewCount >= 1, $"renewed {job.LeaseRenewCount} times");
    }

    [Fact]
    public async Task A_config_without_ApiKey_stops_start_up()
    {
        // No API key is given, so start-up must fail with a nonzero exit code.
        using var worker = WorkerProcess.Start("http://127.0.0.1:9", apiKey: null);

        Assert.NotEqual(0, await worker.WaitForExit(Timeout));
        Assert.Contains("Missing value: Agent:ApiKey", worker.Output);
    }
}
