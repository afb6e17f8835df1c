using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evviren.Tests.Support;

/// <summary>
/// Runs the agent worker as its own process from the test output folder with
/// `--config &lt;root&gt;/installations/w1/data/agent.config.json`, so its job logs land in
/// JobLogsPath. Disposing kills the process and deletes the temporary root.
/// </summary>
public sealed class WorkerProcess : IDisposable
{
    private readonly Process Process;
    private readonly List<string> Lines = [];
    private readonly string RootPath;

    private WorkerProcess(string configJson)
    {
        RootPath = Path.Combine(Path.GetTempPath(), "evviren-worker-" + Guid.NewGuid().ToString("N")[..12]);
        InstallationPath = Path.Combine(RootPath, "installations", "w1");
        ConfigPath = Path.Combine(InstallationPath, "data", "agent.config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, configJson);

        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Evviren.Agent.Worker.dll"));
        startInfo.ArgumentList.Add("--config");
        startInfo.ArgumentList.Add(ConfigPath);

        Process = new Process { StartInfo = startInfo };
        Process.OutputDataReceived += OnLine;
        Process.ErrorDataReceived += OnLine;
    }

    public string InstallationPath { get; }

    public string ConfigPath { get; }

    public string JobLogsPath => Path.Combine(InstallationPath, "logs", "jobs");

    /// <summary>
    /// What the worker has written to stdout and stderr so far.
    /// </summary>
    public string Output
    {
        get
        {
            lock (Lines)
            {
                return string.Join(Environment.NewLine, Lines);
            }
        }
    }

    /// <summary>
    /// Writes the config (an Agent section with apiBaseUrl, apiKey when not null and a short
    /// IdleDelay, plus each property of extraSections as a top-level section, e.g.
    /// new { AgentSql = ..., node = ... }) and starts the worker without waiting for it.
    /// </summary>
    public static WorkerProcess Start(string apiBaseUrl, string? apiKey, object? extraSections = null)
    {
        var agent = new JsonObject { ["ApiBaseUrl"] = apiBaseUrl, ["IdleDelay"] = "00:00:00.200" };

        if (apiKey is not null)
        {
            agent["ApiKey"] = apiKey;
        }

        var config = extraSections is null ? new JsonObject() : JsonSerializer.SerializeToNode(extraSections)!.AsObject();
        config["Agent"] = agent;
        config["Logging"] = JsonNode.Parse("""{"LogLevel":{"System.Net.Http.HttpClient":"Warning"}}""");

        var worker = new WorkerProcess(config.ToJsonString());
        worker.Process.Start();
        worker.Process.BeginOutputReadLine();
        worker.Process.BeginErrorReadLine();
        return worker;
    }

    /// <summary>
    /// Waits for the process to end and returns its exit code; throws with its output when it is
    /// still running after timeout.
    /// </summary>
    public async Task<int> WaitForExit(TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);

        try
        {
            await Process.WaitForExitAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            throw new InvalidOperationException($"The worker is still running after {timeout}.{Environment.NewLine}{Output}");
        }

        return Process.ExitCode;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            Process.WaitForExit();
        }

        Process.Dispose();
        Directory.Delete(RootPath, recursive: true);
    }

    private void OnLine(object sender, DataReceivedEventArgs e)
    {
        if (e.Data is not null)
        {
            lock (Lines)
            {
                Lines.Add(e.Data);
            }
        }
    }
}
