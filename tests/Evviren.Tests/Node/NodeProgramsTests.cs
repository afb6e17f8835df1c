/*
 * Drives the node service and the node CLI as separate processes that share one temporary root
 * through the Node__RootPath environment variable, and checks exit codes, printed output and files
 * in the queue folders. The constructor starts a service for each test, RunCli starts one CLI
 * process per command and waits for it, and Dispose kills the service's process tree before
 * deleting the root. The first test takes a component through install, start, stop, remove and a
 * failed install. The second pauses and terminates the service with Unix signals to see which
 * queued orders outlive a restart.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Evviren.Tests.Node;

/// <summary>
/// Runs the node service and the node CLI as their own processes from the test output folder, on
/// one temporary root, with a component package whose entry point is a shell script.
/// </summary>
public sealed class NodeProgramsTests : IDisposable
{
    private readonly string Root = Directory.CreateTempSubdirectory("evviren-node-").FullName;
    /// <summary>
    /// Not readonly: the second test replaces it with a fresh service once the first one has
    /// exited.
    /// </summary>
    private Process Service;

    public NodeProgramsTests()
    {
        Service = StartService();
    }

    [Fact]
    public async Task Cli_and_service_install_start_stop_and_remove_a_component()
    {
        var nodePackage = NodeTestPackages.CreateAgentNodePackage(Root);
        // The script prints its arguments to stdout and "err" to stderr, then sleeps so the
        // component keeps running until it is stopped.
        var component = NodeTestPackages.CreateComponent(Root, "echo \"out $*\"\necho err >&2\nsleep 600");
        var install = WritePayload("install.json", NodeTestPackages.Payload("install", nodePackage, component));
        var remove = WritePayload("remove.json", NodeTestPackages.Payload("remove", nodePackage, component));
        // Same install payload, but the component's sha256 is not its own, so this order is
        // expected to fail with a digest mismatch.
        var wrongSha = WritePayload("wrong-sha.json", NodeTestPackages.Payload("install", nodePackage, component, componentSha256: new string('0', 64)));

        var installed = await RunCli("execute", "test1", "--payload", install, "--wait");
        Assert.True(installed.ExitCode == 0, installed.Output);
        var status = await RunCli("status", "test1");
        // The payload sets start to false, so install alone leaves the component stopped.
        Assert.Matches(@"State:\s+stopped", status.Output);
        Assert.Matches(@"Package:\s+fake\.agent", status.Output);

        var started = await RunCli("start", "test1", "--wait");
        Assert.True(started.ExitCode == 0, started.Output);
        // The PID and the two log paths are parsed from the CLI's start output, so these patterns
        // depend on its exact wording.
        var pid = int.Parse(Regex.Match(started.Output, @"State: running, PID: (\d+)").Groups[1].Value);
        var stdoutPath = Regex.Match(started.Output, @"Stdout: (\S+)").Groups[1].Value;
        var stderrPath = Regex.Match(started.Output, @"Stderr: (\S+)").Groups[1].Value;
        // "out --config" shows that the script ran and got --config as its first argument.
        await WaitFor(() => File.ReadAllText(stdoutPath).Contains("out --config") && File.ReadAllText(stderrPath).Contains("err"));

        var stopped = await RunCli("stop", "test1", "--wait");
        Assert.True(stopped.ExitCode == 0, stopped.Output);
        Assert.Contains("State: stopped", stopped.Output);
        // GetProcessById throws ArgumentException when no process has that id, so this shows the
        // stopped process is gone.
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

    [Fact]
    public async Task Orders_not_yet_taken_stay_pending_when_the_service_stops_and_run_at_its_next_start()
    {
        // A package server that takes the connection and never answers keeps the first order in flight.
        var silentServer = new TcpListener(IPAddress.Loopback, 0);
        silentServer.Start();
        var nodePackage = NodeTestPackages.CreateAgentNodePackage(Root);
        var component = NodeTestPackages.CreateComponent(Root, "sleep 600");
        var install = NodeTestPackages.Payload("install", nodePackage, component);
        // The node package URL in the install payload is swapped for one on the silent server, so
        // downloading it never finishes.
        var hangingUrl = $"http://127.0.0.1:{((IPEndPoint)silentServer.LocalEndpoint).Port}/evviren.agent.node.zip";
        var hanging = WritePayload("hanging.json", install.Replace(new Uri(nodePackage).AbsoluteUri, hangingUrl));
        var queue = Path.Combine(Root, "queue");

        // Held while the three orders are queued, so that one pass sees them all.
        Signal("STOP");
        // Without --wait the CLI returns once the order is queued, so all three orders sit in the
        // queue while the service is paused.
        Assert.Equal(0, (await RunCli("execute", "test2", "--payload", hanging)).ExitCode);
        Assert.Equal(0, (await RunCli("execute", "test1", "--payload", WritePayload("install.json", install))).ExitCode);
        Assert.Equal(0, (await RunCli("stop", "test1")).ExitCode);
        Signal("CONT");
        // test2's order in processing means the service has taken it and is stuck on its download.
        await WaitFor(() => Directory.GetFiles(Path.Combine(queue, "processing"), "*test2*.json").Length == 1);

        // TERM asks for a normal shutdown: the in-flight test2 order is expected in failed, and
        // both test1 orders, never taken, in pending.
        Signal("TERM");
        await Service.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        silentServer.Stop();
        Assert.Single(Directory.GetFiles(Path.Combine(queue, "failed"), "*test2*.json"));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(queue, "pending"), "*test1*.json").Length);

        // The new service runs on the same root, so it finds the two pending test1 orders
        // (install, then stop) and moves both to done.
        Service.Dispose();
        Service = StartService();
        await WaitFor(() => Directory.GetFiles(Path.Combine(queue, "done"), "*test1*.json").Length == 2);
        Assert.Matches(@"State:\s+stopped", (await RunCli("status", "test1")).Output);
    }

    /// <summary>
    /// Uses the kill command, so it works only where that exists; Service.Id is the service itself
    /// because it is started directly, not through a shell.
    /// </summary>
    private void Signal(string name) => Process.Start("kill", [$"-{name}", Service.Id.ToString()])!.WaitForExit();

    private Process StartService()
    {
        var service = Process.Start(CreateStartInfo("Evviren.Node.Service"))!;
        // Draining the redirected pipes keeps the service from blocking on a full pipe; no
        // handlers are attached, so the lines are dropped.
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        return service;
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
        // A 250 ms queue poll interval, in TimeSpan text format.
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
        // Both streams are read before waiting for exit, so neither pipe can fill and stall the
        // CLI; the returned output is stdout followed by stderr.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // WaitAsync throws TimeoutException if the CLI runs past 90 seconds.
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
        // Polls up to 300 times 100 ms, about 30 seconds; the final assertion checks once more, so
        // a late success still passes.
        for (var i = 0; i < 300 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    public void Dispose()
    {
        // The service's children are the managed processes, so killing its tree ends them too.
        Service.Kill(entireProcessTree: true);
        // Waits for the killed tree to exit before the root and its files are deleted.
        Service.WaitForExit();
        Service.Dispose();
        Directory.Delete(Root, recursive: true);
    }
}
