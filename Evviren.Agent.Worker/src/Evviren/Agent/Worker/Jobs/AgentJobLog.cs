using Evviren.Contracts.Agent.Jobs.Leasing;
using Evviren.Node.Abstractions.Installations;

namespace Evviren.Agent.Worker.Jobs;

/// <summary>
/// One log file per job under the installation's JobLogsPath; each line carries a UTC timestamp.
/// Safe to write from the loop and from a handler at once.
/// </summary>
public sealed class AgentJobLog
{
    private readonly object Sync = new();

    public string FilePath { get; }

    public AgentJobLog(string filePath)
    {
        FilePath = filePath;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
    }

    public static AgentJobLog ForJob(NodeInstallationLayout layout, LeaseJobResponse lease)
    {
        var fileName = Evviren.Common.Sanitizer.FileName(
            $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{lease.JobType}-{lease.JobUuid:N}.log");

        return new AgentJobLog(Path.Combine(layout.JobLogsPath, fileName));
    }

    public void Write(string message)
    {
        lock (Sync)
        {
            File.AppendAllText(FilePath, $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
    }
}
