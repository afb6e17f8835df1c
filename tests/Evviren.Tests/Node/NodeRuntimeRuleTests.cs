/*
 * Runs the supervisor, the external package runner and the package CLI in process against a
 * temporary root, with no service or CLI process between them. The constructor builds paths, a
 * supervisor and the layout of one installation named "rules". Manifest writes a shell script into
 * a release folder of that layout and returns a manifest whose process runs it. The tests then
 * read back what the script wrote, the runtime state in process.json, or the result file the
 * package CLI leaves. They check restart policies, double start, stop over the control pipe, a
 * refused package protocol and a cancelled package run.
 */
using System.Text.Json;
using Evviren.Agent.Node.Commands;
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Components;
using Evviren.Node.Configuration;
using Evviren.Node.Contracts;
using Evviren.Node.PackageExecution;
using Evviren.Node.Packages;
using Evviren.Node.Queue;
using Evviren.Node.Runtime;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Evviren.Tests.Node;

public sealed class NodeRuntimeRuleTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root, deleted in
    /// Dispose.
    /// </summary>
    private readonly string Root = Directory.CreateTempSubdirectory("evviren-node-rules-").FullName;
    private readonly NodePathProvider Paths;
    private readonly ManagedProcessSupervisor Supervisor;
    private readonly NodeInstallationLayout Layout;

    public NodeRuntimeRuleTests()
    {
        Paths = new NodePathProvider(
            Options.Create(new NodeOptions { RootPath = Root }),
            new NodeHostContext { Kind = NodeHostKind.ConsoleWorker, EnvironmentName = "Production" });
        // The supervisor gets a new ApplicationLifetime of its own and null loggers, so its log
        // output is discarded.
        Supervisor = new ManagedProcessSupervisor(
            new ManagedProcessDiscovery(Paths, NullLogger<ManagedProcessDiscovery>.Instance),
            new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance),
            NullLogger<ManagedProcessSupervisor>.Instance);
        // Installation id "rules" matches the manifest's Name and the queue item's InstallationId
        // used below.
        Layout = NodeInstallationLayoutFactory.FromInstallationRoot(Path.Combine(Paths.InstallationsPath, "rules"), "rules");
    }

    /// <summary>
    /// Exit 3 under OnFailure restarts, exit 0 under OnFailure does not, and exit 0 under Always
    /// restarts.
    /// </summary>
    [Theory]
    [InlineData(RestartPolicy.OnFailure, 3, true)]
    [InlineData(RestartPolicy.OnFailure, 0, false)]
    [InlineData(RestartPolicy.Always, 0, true)]
    public async Task A_process_that_ends_by_itself_is_restarted_by_its_policy(RestartPolicy policy, int exitCode, bool restarted)
    {
        // Each run appends one line to runs.txt in the working directory, the installation root,
        // so more than one line means a restart.
        var manifest = Manifest($"echo run >> runs.txt\nexit {exitCode}", policy);

        try
        {
            await Supervisor.Start(Layout, manifest, CancellationToken.None);
            // Restarts come after a 2 second pause, so 4 seconds shows the first restart or none.
            await Task.Delay(TimeSpan.FromSeconds(4));
        }
        finally
        {
            // Stop runs in finally so the script does not keep restarting after the test, even if
            // Start threw.
            await Supervisor.Stop(Layout, manifest, CancellationToken.None);
        }

        Assert.Equal(restarted, File.ReadAllLines(Path.Combine(Layout.RootPath, "runs.txt")).Length > 1);
    }

    [Fact]
    public async Task A_running_instance_is_not_started_twice_and_stop_kills_its_tree()
    {
        // The script sleeps, so the first instance is still running when Start is called again.
        var manifest = Manifest("echo run >> runs.txt\nsleep 600", RestartPolicy.Always);

        await Supervisor.Start(Layout, manifest, CancellationToken.None);
        var state = ReadState();
        await Supervisor.Start(Layout, manifest, CancellationToken.None);

        // The same PID in process.json, with one line in runs.txt below, shows the second Start
        // launched nothing.
        Assert.Equal(state.SystemProcessId, ReadState().SystemProcessId);
        await Supervisor.Stop(Layout, manifest, CancellationToken.None);
        // GetProcessById throws ArgumentException once no process has the recorded PID.
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(state.SystemProcessId));
        Assert.Single(File.ReadAllLines(Path.Combine(Layout.RootPath, "runs.txt")));
    }

    [Fact]
    public async Task Stop_asks_the_worker_to_shut_down_over_its_control_pipe()
    {
        // The same pipe name goes into the worker's config and the manifest's Control, so the
        // worker listens where Stop connects.
        var pipeName = NodeControlPipeNames.ForInstallation(Layout.RootPath, Layout.InstallationId);
        var configPath = Path.Combine(Layout.DataPath, "agent.config.json");
        Directory.CreateDirectory(Layout.DataPath);
        File.WriteAllText(configPath, JsonSerializer.Serialize(new
        {
            Agent = new { ApiBaseUrl = "http://127.0.0.1:9", ApiKey = "k" },
            node = new { installationId = Layout.InstallationId, pipeName }
        }));
        // The empty script is only a base; the process is then replaced by the agent worker
        // executable from the test output folder.
        var manifest = Manifest("", RestartPolicy.OnFailure);
        manifest = manifest with
        {
            Process = manifest.Process! with
            {
                ExecutablePath = Path.Combine(AppContext.BaseDirectory, "Evviren.Agent.Worker"),
                Arguments = ["--config", configPath],
                Control = new ManagedProcessControlDefinition { PipeName = pipeName, ShutdownTimeout = TimeSpan.FromSeconds(30) }
            }
        };
        var stdoutPath = Path.Combine(Layout.LogsPath, "process.stdout.log");

        await Supervisor.Start(Layout, manifest, CancellationToken.None);
        // The test takes the pipe name appearing in the worker's stdout log as the worker being up
        // before it is stopped.
        await WaitFor(() => File.ReadAllText(stdoutPath).Contains(pipeName));
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        await Supervisor.Stop(Layout, manifest, CancellationToken.None);

        // The shutdown timeout is 30 seconds, so finishing under 10 shows the worker ended on the
        // pipe request rather than waiting out the timeout.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10), $"Stop took {stopwatch.Elapsed}.");
        await WaitFor(() => File.ReadAllText(stdoutPath).Contains("Shutdown requested on pipe"));
    }

    [Fact]
    public async Task A_package_with_another_protocol_is_refused_before_it_runs()
    {
        var package = Path.Combine(Root, "old-protocol.zip");
        // The descriptor names protocol evviren.node-package.v0, and run.sh would create the "ran"
        // file if it were ever executed.
        NodeTestPackages.WriteZip(package, new Dictionary<string, string>
        {
            ["evviren-package.json"] = NodeTestPackages.Descriptor("old.package", "node-package", "1.0.0", "run.sh", protocol: "evviren.node-package.v0"),
            ["run.sh"] = $"#!/bin/sh\ntouch {Path.Combine(Root, "ran")}\n"
        });
        var runner = new ExternalNodePackageRunner(Paths, new NodePackageResolver(Paths), new NodePackageReader(), NullLogger<ExternalNodePackageRunner>.Instance);
        var item = new NodeQueueItem
        {
            Operation = NodeQueueOperations.ExecutePackage,
            InstallationId = "rules",
            Payload = JsonSerializer.SerializeToElement(new { command = "install", package = new { url = new Uri(package).AbsoluteUri } })
        };

        // The runner must throw InvalidOperationException naming the refused protocol; the missing
        // "ran" file shows the script never ran.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.Run(item, Layout, CancellationToken.None));

        Assert.Contains("evviren.node-package.v0", error.Message);
        Assert.False(File.Exists(Path.Combine(Root, "ran")));
    }

    [Fact]
    public async Task A_cancelled_package_run_still_writes_its_failure_result()
    {
        var requestPath = Path.Combine(Root, "request.json");
        var resultPath = Path.Combine(Root, "result.json");
        File.WriteAllText(requestPath, """{"protocol":"evviren.node-package.v1","command":"install"}""");

        // The token is already cancelled when Run is called; the CLI must still exit with 1 and
        // write a result file.
        var exitCode = await NodePackageCli.Run(
            ["node", "install", "--request", requestPath, "--result", resultPath],
            new AgentNodePackageCommandHandler(),
            new CancellationToken(canceled: true));

        Assert.Equal(1, exitCode);
        var result = JsonSerializer.Deserialize<NodePackageResult>(File.ReadAllText(resultPath), Evviren.Node.Serialization.SerializerOptions.Default)!;
        Assert.False(result.Success);
        // The result records the cancellation as a failure whose message names
        // TaskCanceledException.
        Assert.Contains("TaskCanceledException", result.ErrorMessage);
    }

    /// <summary>
    /// A manifest whose process is a shell script with the given body, run in the installation
    /// root, in a release folder so discovery and the supervisor see it as this installation's.
    /// </summary>
    private InstalledComponentManifest Manifest(string scriptBody, RestartPolicy policy)
    {
        var releasePath = Layout.GetVersionPath("1.0.0");
        Directory.CreateDirectory(releasePath);
        var scriptPath = Path.Combine(releasePath, "run.sh");
        File.WriteAllText(scriptPath, "#!/bin/sh\n" + scriptBody + "\n");
        // Sets the executable bit so the script can be the manifest's ExecutablePath directly; on
        // Windows the mode is left unchanged.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(scriptPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        return new InstalledComponentManifest
        {
            Kind = NodeComponentKinds.Agent,
            Name = "rules",
            PackageId = "fake.agent",
            Version = "1.0.0",
            ReleaseId = "1.0.0",
            CurrentPath = releasePath,
            DataPath = Layout.DataPath,
            Process = new ManagedProcessDefinition
            {
                Id = "agent:rules",
                ExecutablePath = scriptPath,
                WorkingDirectory = Layout.RootPath,
                RestartPolicy = policy
            }
        };
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls up to 100 times 100 ms, about 10 seconds; the final assertion checks once more.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }

    private ManagedProcessRuntimeState ReadState()
        => JsonSerializer.Deserialize<ManagedProcessRuntimeState>(
            File.ReadAllText(Path.Combine(Layout.RuntimePath, "process.json")),
            Evviren.Node.Serialization.SerializerOptions.Default)!;

    public void Dispose()
    {
        // Only the root is removed here; the tests stop the processes they start themselves.
        Directory.Delete(Root, recursive: true);
    }
}
