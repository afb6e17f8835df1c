using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Evviren.Tests.Node;

/// <summary>
/// Runs the node service and the node CLI as their own processes from the test output folder, on
/// one temporary root, with a component package whose entry point is a shell script.
/// </summary>
public sealed class NodeProgramsTests : IDisposable
{
    private readonly string Root = Directory.CreateTempSubdirectory("evviren-node-").FullName;
    private readonly Process Service;

    public NodeProgramsTests()
    {
        Service = Process.Start(CreateStartInfo("Evviren.Node.Service"))!;
        Service.BeginOutputReadLine();
        Service.BeginErrorReadLine();
    }

    [Fact]
    public async Task Cli_and_service_install_start_stop_and_remove_a_component()
    {
        var nodePackage = NodeTestPackages.CreateAgentNodePackage(Root);
        var component = NodeTestPackages.CreateComponent(Root, "echo \"out $*\"\necho err >&2\nsleep 600");
        var install = WritePayload("install.json", NodeTestPackages.Payload("install", nodePackage, component));
        var remove = WritePayload("remove.json", NodeTestPackages.Payload("remove", nodePackage, component));
        var wrongSha = WritePayload("wrong-sha.json", NodeTestPackages.Payload("install", nodePackage, component, componentSha256: new string('0', 64)));

        var installed = await RunCli("execute", "test1", "--payload", install, "--wait");
        Assert.True(installed.ExitCode == 0, installed.Output);
        var status = await RunCli("status", "test1");
        Assert.Matches(@"State:\s+stopped", status.Output);
        Assert.Matches(@"Package:\s+fake\.agent", status.Output);

        var started = await RunCli("start", "test1", "--wait");
        Assert.True(started.ExitCode == 0, started.Output);
        var pid = int.Parse(Regex.Match(started.Output, @"State: running, PID: (\d+)").Groups[1].Value);
        var stdoutPath = Regex.Match(started.Output, @"Stdout: (\S+)").Groups[1].Value;
        var stderrPath = Regex.Match(started.Output, @"Stderr: (\S+)").Groups[1].Value;
        await WaitFor(() => File.ReadAllText(stdoutPath).Contains("out --config") && File.ReadAllText(stderrPath).Contains("err"));

        var stopped = await RunCli("stop", "test1", "--wait");
        Assert.True(stopped.ExitCode == 0, stopped.Output);
        Assert.Contains("State: stopped", stopped.Output);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));

        var removed = await RunCli("execute", "test1", "--payload", remove, "--wait");
        Assert.True(removed.ExitCode == 0, removed.Output);
        status = await RunCli("status", "test1");
        Assert.Matches(@"State:\s+not-installed", status.Output);

        var failed = await RunCli("execute", "test1", "--payload", wrongSha, "--wait");
        Assert.Equal(1, failed.ExitCode);
        // The order reaches the failed folder before its error file, so the CLI may print no error.
        var failedFolder = Path.Combine(Root, "queue", "failed");
        Assert.Single(Directory.GetFiles(failedFolder, "*.json"));
        await WaitFor(() => Directory.GetFiles(failedFolder, "*.error.txt").Length == 1);
        Assert.Contains("Package SHA256 mismatch", File.ReadAllText(Directory.GetFiles(failedFolder, "*.error.txt")[0]));
    }

    private ProcessStartInfo CreateStartInfo(string program, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.Environment["Node__RootPath"] = Root;
        startInfo.Environment["Node__Queue__PollInterval"] = "00:00:00.250";
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    private async Task<(int ExitCode, string Output)> RunCli(params string[] arguments)
    {
        using var process = Process.Start(CreateStartInfo("Evviren.Node.Cli", arguments))!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(90));
        return (process.ExitCode, await stdout + await stderr);
    }

    private string WritePayload(string name, string json)
    {
        var path = Path.Combine(Root, name);
        File.WriteAllText(path, json);
        return path;
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    public void Dispose()
    {
        // The service's children are the managed processes, so killing its tree ends them too.
        Service.Kill(entireProcessTree: true);
        Service.WaitForExit();
        Service.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
