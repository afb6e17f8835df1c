/*
 * Holds three job type strings: two ping jobs, A and B, and one aggregate job.
 */
namespace Evviren.Contracts.Processes.TestPingParallel;

public static class TestPingParallelJobTypes
{
    public const string PingA = "Test.Ping.A";
    public const string PingB = "Test.Ping.B";
    public const string Aggregate = "Test.Ping.Aggregate";
}
