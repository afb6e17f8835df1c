/*
 * Turns command-line arguments into work items for a node service queue, or reads local
 * installation state and prints it. The execute, start, stop and restart commands build a queue
 * item, enqueue it and, with --wait, block until the waiter reports completion, failure or
 * timeout, then re-read the instance status to check that the outcome matches the command. The
 * status and list commands combine three sources: the installation manifest from the registry, a
 * saved runtime state file, and processes found by discovery. From these they derive a state of
 * not-installed, stopped, running or orphaned. Exit codes are 0 for success, 1 for usage errors,
 * failures or unhandled exceptions, and 2 for a timed-out wait.
 */
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Installations;
using Evviren.Node.Queue;
using Evviren.Node.Runtime;
using System.Text.Json;

namespace Evviren.Node.Cli;

public sealed class NodeCli
{
    /// <summary>
    /// Collaborators are set once in the constructor and never replaced, so every command in one
    /// run shares the same store, waiter, layout provider, registry and discovery.
    /// </summary>
    private readonly NodeQueueFileStore QueueFileStore;
    private readonly NodeQueueCommandWaiter QueueWaiter;
    private readonly NodeInstallationLayoutProvider LayoutProvider;
    private readonly InstallationRegistry InstallationRegistry;
    private readonly ManagedProcessDiscovery ProcessDiscovery;

    public NodeCli(NodeQueueFileStore queueFileStore, 
        NodeQueueCommandWaiter queueWaiter, 
        NodeInstallationLayoutProvider layoutProvider,
        InstallationRegistry installationRegistry,
        ManagedProcessDiscovery processDiscovery)
    {
        this.QueueFileStore = queueFileStore;
        this.QueueWaiter = queueWaiter;
        this.LayoutProvider = layoutProvider;
        this.InstallationRegistry = installationRegistry;
        this.ProcessDiscovery = processDiscovery;
    }

    public async Task<int> Run(string[] args, CancellationToken ct)
    {
        try
        {
            if (args.Length == 0)
                return ShowHelp();

            // The subcommand is lower-cased, so "Status" and "STATUS" both match. Each handler
            // receives the arguments with the subcommand itself removed.
            return args[0].ToLowerInvariant() switch
            {
                "execute" => await RunExecuteCommand(args.Skip(1).ToArray(), ct),
                "start" => await RunInstanceCommand(NodeQueueOperations.StartInstance, args.Skip(1).ToArray(), ct),
                "stop" => await RunInstanceCommand(NodeQueueOperations.StopInstance, args.Skip(1).ToArray(), ct),
                "restart" => await RunInstanceCommand(NodeQueueOperations.RestartInstance, args.Skip(1).ToArray(), ct),
                "status" => await RunStatusCommand(args.Skip(1).ToArray(), ct),
                "list" or "ls" => await RunListCommand(args.Skip(1).ToArray(), ct),
                "diagnose-process" => RunDiagnoseProcessCommand(args.Skip(1).ToArray()),
                "help" or "--help" or "-h" => ShowHelp(),
                _ => Fail($"Unknown command: {args[0]}")
            };
        }
        catch (Exception ex)
        {
            // Option-parsing errors are thrown as InvalidOperationException and land here too, so
            // the full exception text goes to stderr and the exit code is 1.
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    private async Task<int> RunExecuteCommand(string[] args, CancellationToken ct)
    {
        if (args.Length < 1)
            return Fail("Usage: execute <installationId> --payload <path> [--wait] [--timeout <seconds|timespan>]");

        var installationId = args[0];
        // Options and the payload file are both read before anything is enqueued, so a missing
        // --payload or an unreadable or invalid JSON file stops the command without queueing work.
        var options = ParseExecuteOptions(args.Skip(1).ToArray());
        var payload = await ReadPayload(options.PayloadPath, ct);

        var item = new NodeQueueItem
        {
            Operation = NodeQueueOperations.ExecutePackage,
            InstallationId = installationId,
            Payload = payload
        };

        return await QueueAndMaybeWait(item, options.Queue.Wait, options.Queue.Timeout, ct);
    }

    private async Task<int> RunInstanceCommand(string operation, string[] args, CancellationToken ct)
    {
        if (args.Length < 1)
            return Fail($"Usage: {GetCommandName(operation)} <installationId> [--wait] [--timeout <seconds|timespan>]");

        var installationId = args[0];
        var options = ParseQueueOptions(args.Skip(1).ToArray());

        var item = new NodeQueueItem
        {
            Operation = operation,
            InstallationId = installationId,
            Payload = null
        };

        return await QueueAndMaybeWait(item, options.Wait, options.Timeout, ct);
    }

    private async Task<int> QueueAndMaybeWait(NodeQueueItem item, bool wait, TimeSpan timeout, CancellationToken ct)
    {
        // The item is written to the queue before any waiting starts. Without --wait, exit code 0
        // only means the item was queued, not that the service has processed it.
        var queueFile = await QueueFileStore.Enqueue(item, ct);

        Console.WriteLine($"Queued {item.Operation} for {item.InstallationId}.");
        Console.WriteLine($"{queueFile}");

        if (!wait) 
            return 0;

        Console.WriteLine($"Waiting for completion, timeout: {FormatTimeout(timeout)}...");

        // The waiter's result is handled in three branches: Completed, Failed, and any other
        // status, which is treated as a timeout.
        var result = await QueueWaiter.WaitForCompletion(queueFile, timeout, ct);

        if (result.Status == NodeQueueCommandWaitStatus.Completed)
        {
            Console.WriteLine($"Completed {item.Operation} for {item.InstallationId}.");

            // Completion of the queue item does not prove the process state, so the status is
            // rebuilt from a fresh discovery of processes for this installation.
            var status = await GetStatus(item.InstallationId, ProcessDiscovery.Discover(item.InstallationId), ct);
            
            PrintStatusSummary(status);

            // Start and restart must leave the instance running, and stop must leave it not
            // running; execute has no state check. For example, a start that completed while the
            // instance shows stopped exits with 1.
            if (RequiresRunningState(item.Operation) && status.State != InstallationState.Running)
            {
                Console.Error.WriteLine(
                    $"Command {item.Operation} completed, but instance is not running. " +
                    $"If stdout/stderr paths are empty in status, the Evviren.Node service is probably still running an older node-service build.");

                return 1;
            }

            if (item.Operation == NodeQueueOperations.StopInstance && status.State == InstallationState.Running)
            {
                Console.Error.WriteLine(
                    $"Command stop-instance completed, but instance is still running.");
                return 1;
            }

            return 0;
        }

        if (result.Status == NodeQueueCommandWaitStatus.Failed)
        {
            Console.Error.WriteLine($"Failed {item.Operation} for {item.InstallationId}.");

            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                Console.Error.WriteLine(result.ErrorMessage.Trim());

            return 1;
        }

        // Exit code 2 keeps a timeout distinct from a reported failure (1). The queue state shown
        // is whatever the waiter last observed.
        Console.Error.WriteLine(
            $"Timed out waiting for {item.Operation} for {item.InstallationId}. " +
            $"Current queue state: {result.CurrentState}.");

        return 2;
    }


    private async Task<int> RunStatusCommand(string[] args, CancellationToken ct)
    {
        if (args.Length != 1)
            return Fail("Usage: status <installationId>");

        // A layout is produced for any id, installed or not, and GetStatus decides from the
        // manifest and processes whether it counts as not-installed.
        var layout = LayoutProvider.GetLayout(args[0]);

        var status = await GetStatus(layout, ProcessDiscovery.Discover(layout.InstallationId), ct);

        PrintStatus(status, detailed: true);

        // Only not-installed gives exit code 1, so scripts can test whether an installation
        // exists; stopped and orphaned both return 0.
        return status.State == InstallationState.NotInstalled ? 1 : 0;
    }

    private async Task<int> RunListCommand(string[] args, CancellationToken ct)
    {
        if (args.Length != 0)
            return Fail("Usage: list");

        var layouts = LayoutProvider.GetInstalledLayouts();

        if (layouts.Count == 0)
        {
            Console.WriteLine("No installed node instances.");
            return 0;
        }

        // Discovery runs once for all processes, and each layout then takes only the entries whose
        // installation id matches case-insensitively, instead of scanning processes once per
        // installation.
        var discovered = ProcessDiscovery.Discover();
        var statuses = new List<InstallationStatus>();

        foreach (var layout in layouts)
        {
            var matchingProcesses = new List<DiscoveredManagedProcess>();
            matchingProcesses.AddRange(discovered.Where(x => string.Equals(x.InstallationId, layout.InstallationId, StringComparison.OrdinalIgnoreCase)));

            var status = await GetStatus(layout, matchingProcesses, ct);
            statuses.Add(status);
        }

        // Negative widths left-align text columns; the PID column is right-aligned in 8
        // characters. Missing values in the rows print as "-".
        Console.WriteLine($"{"InstallationId",-28} {"State",-13} {"PID",8} {"Package",-28} {"Version"}");
        // Rows are sorted by installation id, ignoring case, whatever order the layout provider
        // returned.
        foreach (var status in statuses.OrderBy(x => x.InstallationId, StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine(
                $"{status.InstallationId,-28} " +
                $"{FormatState(status.State),-13} " +
                $"{status.SystemProcessId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",8} " +
                $"{status.PackageId ?? "-",-28} " +
                $"{status.Version ?? "-"}");
        }

        return 0;
    }

    private int RunDiagnoseProcessCommand(string[] args)
    {
        // The pid must be a plain integer in invariant culture. The exit code is 1 when discovery
        // did not recognise the process, so the command can also serve as a check.
        if (args.Length != 1 || !int.TryParse(args[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pid))
            return Fail("Usage: diagnose-process <pid>");

        var diagnostic = ProcessDiscovery.Diagnose(pid);

        Console.WriteLine($"ProcessId:         {diagnostic.ProcessId}");
        Console.WriteLine($"Discovered:        {diagnostic.Discovered}");
        Console.WriteLine($"Reason:            {diagnostic.Reason}");
        Console.WriteLine($"InstallationsPath: {diagnostic.InstallationsPath}");
        Console.WriteLine($"ExecutablePath:    {diagnostic.ExecutablePath ?? "-"}");
        Console.WriteLine($"RelativePath:      {diagnostic.RelativePath ?? "-"}");
        Console.WriteLine($"InstallationId:    {diagnostic.InstallationId ?? "-"}");
        Console.WriteLine($"ReleaseId:         {diagnostic.ReleaseId ?? "-"}");
        Console.WriteLine($"StartedAtUtc:      {diagnostic.StartedAtUtc?.ToString("O") ?? "-"}");
        Console.WriteLine($"RuntimeState:      {diagnostic.RuntimeStatePath ?? "-"}");

        return diagnostic.Discovered ? 0 : 1;
    }

    private static void PrintStatusSummary(InstallationStatus status)
    {
        // Nothing is printed for a not-installed instance. Log paths appear only when the saved
        // runtime state supplied them.
        if (status.State == InstallationState.NotInstalled)
            return;

        var pid = status.SystemProcessId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        Console.WriteLine($"State: {FormatState(status.State)}, PID: {pid}");

        if (!string.IsNullOrWhiteSpace(status.StdoutLogPath))
            Console.WriteLine($"Stdout: {status.StdoutLogPath}");

        if (!string.IsNullOrWhiteSpace(status.StderrLogPath))
            Console.WriteLine($"Stderr: {status.StderrLogPath}");
    }

    private async Task<InstallationStatus> GetStatus(string installationId, IReadOnlyList<DiscoveredManagedProcess> discoveredProcesses, CancellationToken ct)
    {
        return await GetStatus(LayoutProvider.GetLayout(installationId), discoveredProcesses, ct);
    }

    /// <summary>
    /// The process is taken first from the discovered list, matched against the manifest's
    /// executable, and otherwise from the saved runtime state if its PID is still alive. Without a
    /// manifest, a found process means orphaned and no process means not-installed. With a
    /// manifest, the state is running if a process was found and stopped otherwise.
    /// </summary>
    private async Task<InstallationStatus> GetStatus(NodeInstallationLayout layout, IReadOnlyList<DiscoveredManagedProcess> discoveredProcesses, CancellationToken ct)
    {
        var manifest = await InstallationRegistry.TryRead(layout, ct);
        var runtimeState = TryReadRuntimeState(layout);
        var process = FindMatchingProcess(manifest, discoveredProcesses) ?? TryResolveRuntimeState(layout, manifest, runtimeState);

        if (manifest is null)
        {
            return new InstallationStatus(
                layout.InstallationId,
                process is null ? InstallationState.NotInstalled : InstallationState.Orphaned,
                Kind: null,
                PackageId: null,
                Version: null,
                ReleaseId: null,
                CurrentPath: null,
                DataPath: null,
                SystemProcessId: process?.SystemProcessId,
                StartedAtUtc: process?.StartedAtUtc,
                ExecutablePath: process?.ExecutablePath,
                ManifestPath: layout.ManifestPath,
                LogsPath: layout.LogsPath,
                ConfigPath: null,
                StdoutLogPath: runtimeState?.StdoutLogPath,
                StderrLogPath: runtimeState?.StderrLogPath);
        }

        // Unlike the orphaned branch, the executable path here comes from the manifest rather than
        // from the live process. The config path is the value after a "--config" entry in the
        // manifest's process arguments.
        return new InstallationStatus(
            layout.InstallationId,
            process is null ? InstallationState.Stopped : InstallationState.Running,
            manifest.Kind,
            manifest.PackageId,
            manifest.Version,
            manifest.ReleaseId,
            manifest.CurrentPath,
            manifest.DataPath,
            process?.SystemProcessId,
            process?.StartedAtUtc,
            manifest.Process?.ExecutablePath,
            layout.ManifestPath,
            layout.LogsPath,
            TryGetArgumentValue(manifest.Process?.Arguments, "--config"),
            runtimeState?.StdoutLogPath,
            runtimeState?.StderrLogPath);
    }

    private static ManagedProcessRuntimeState? TryReadRuntimeState(NodeInstallationLayout layout)
    {
        // The runtime state is read from process.json under the layout's runtime path. A missing
        // file and any read or deserialisation error both give null, which callers treat as having
        // no saved state.
        var path = Path.Combine(layout.RuntimePath, "process.json");
        if (!File.Exists(path))
            return null;

        try
        {
            return JsonSerializer.Deserialize<ManagedProcessRuntimeState>(
                File.ReadAllText(path),
                Serialization.SerializerOptions.Default);
        }
        catch
        {
            return null;
        }
    }

    private static DiscoveredManagedProcess? TryResolveRuntimeState(
        NodeInstallationLayout layout,
        Contracts.InstalledComponentManifest? manifest,
        ManagedProcessRuntimeState? state)
    {
        if (state is null)
            return null;

        try
        {
            // GetProcessById throws when no process has that PID, which is the signal that the
            // saved runtime state is stale; the catch then reports no process. A live process that
            // started after the saved start time took over a freed PID and is not this instance.
            using var process = System.Diagnostics.Process.GetProcessById(state.SystemProcessId);
            // If the start time cannot be read it is null, and comparing null with a value is
            // false in C#. The process is then accepted with the saved start time. For example, a
            // saved time of 10:00 and a live process started at 10:05 means the PID was reused, so
            // null is returned.
            var startedAtUtc = TryGetStartedAtUtc(process);
            if (startedAtUtc > state.StartedAtUtc)
                return null;

            // Without a manifest, the release id is an empty string rather than null.
            return new DiscoveredManagedProcess
            {
                InstallationId = layout.InstallationId,
                ReleaseId = manifest?.ReleaseId ?? string.Empty,
                SystemProcessId = state.SystemProcessId,
                ExecutablePath = state.ExecutablePath,
                StartedAtUtc = startedAtUtc ?? state.StartedAtUtc
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reading a process start time can throw, for instance when the process has already exited.
    /// Null lets the caller fall back to the saved start time.
    /// </summary>
    private static DateTimeOffset? TryGetStartedAtUtc(System.Diagnostics.Process process)
    {
        try
        {
            return new DateTimeOffset(process.StartTime.ToUniversalTime());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// When there is no manifest, or it names no executable, the first discovered process is taken
    /// as the match. Otherwise both paths are normalised with GetFullPath and compared
    /// case-insensitively on Windows and exactly elsewhere.
    /// </summary>
    private static DiscoveredManagedProcess? FindMatchingProcess(Contracts.InstalledComponentManifest? manifest, IReadOnlyList<DiscoveredManagedProcess> discoveredProcesses)
    {
        var expectedExecutable = manifest?.Process?.ExecutablePath;

        if (string.IsNullOrEmpty(expectedExecutable))
            return discoveredProcesses.FirstOrDefault();

        var expectedPath = Path.GetFullPath(expectedExecutable);

        return discoveredProcesses.FirstOrDefault(x =>
            string.Equals(Path.GetFullPath(x.ExecutablePath), expectedPath, PathComparison));
    }

    /// <summary>
    /// With detailed set to false, only the id, state, PID and start time are printed; the status
    /// command passes true to print every field.
    /// </summary>
    private static void PrintStatus(InstallationStatus status, bool detailed)
    {
        if (status.State == InstallationState.NotInstalled)
        {
            Console.WriteLine($"Installation: {status.InstallationId}");
            Console.WriteLine($"State:        not-installed");
            Console.WriteLine($"Manifest:     {status.ManifestPath}");
            return;
        }

        Console.WriteLine($"Installation: {status.InstallationId}");
        Console.WriteLine($"State:        {FormatState(status.State)}");

        if (status.SystemProcessId.HasValue)
            Console.WriteLine($"PID:          {status.SystemProcessId}");

        if (status.StartedAtUtc.HasValue)
            Console.WriteLine($"StartedUtc:   {status.StartedAtUtc:O}");

        if (!detailed)
            return;

        Console.WriteLine($"Kind:         {status.Kind ?? "-"}");
        Console.WriteLine($"Package:      {status.PackageId ?? "-"}");
        Console.WriteLine($"Version:      {status.Version ?? "-"}");
        Console.WriteLine($"ReleaseId:    {status.ReleaseId ?? "-"}");
        Console.WriteLine($"CurrentPath:  {status.CurrentPath ?? "-"}");
        Console.WriteLine($"DataPath:     {status.DataPath ?? "-"}");
        Console.WriteLine($"Config:       {status.ConfigPath ?? "-"}");
        Console.WriteLine($"Executable:   {status.ExecutablePath ?? "-"}");
        Console.WriteLine($"Manifest:     {status.ManifestPath}");
        Console.WriteLine($"Logs:         {status.LogsPath}");
        Console.WriteLine($"Stdout:       {status.StdoutLogPath ?? "-"}");
        Console.WriteLine($"Stderr:       {status.StderrLogPath ?? "-"}");
    }

    /// <summary>
    /// --payload takes the next argument as its value, and every other token is handed to the
    /// shared queue-option parser. Anything neither recognises throws. If --payload is given twice,
    /// the last value wins.
    /// </summary>
    private static ExecuteCommandOptions ParseExecuteOptions(string[] args)
    {
        string? payloadPath = null;
        var options = QueueCommandOptions.Default;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (string.Equals(arg, "--payload", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args.Length)
                    throw new InvalidOperationException("Missing value for --payload.");

                // Pre-incrementing consumes the value, so the loop's own increment moves past it.
                payloadPath = args[++i];
                continue;
            }

            if (!TryApplyQueueOption(args, ref i, ref options))
                throw new InvalidOperationException($"Unknown execute option: {arg}");
        }

        if (string.IsNullOrWhiteSpace(payloadPath))
            throw new InvalidOperationException("execute requires --payload <path>.");

        return new ExecuteCommandOptions(payloadPath, options);
    }

    private static QueueCommandOptions ParseQueueOptions(string[] args)
    {
        var options = QueueCommandOptions.Default;

        for (var i = 0; i < args.Length; i++)
        {
            if (!TryApplyQueueOption(args, ref i, ref options))
                throw new InvalidOperationException($"Unknown option: {args[i]}");
        }

        return options;
    }

    /// <summary>
    /// The index is passed by reference so that --timeout can consume its value. The options are
    /// also passed by reference because the record is immutable and `with` produces a new copy. A
    /// repeated --timeout keeps the last value.
    /// </summary>
    private static bool TryApplyQueueOption(string[] args, ref int index, ref QueueCommandOptions options)
    {
        var arg = args[index];

        if (string.Equals(arg, "--wait", StringComparison.OrdinalIgnoreCase))
        {
            options = options with { Wait = true };
            return true;
        }

        if (string.Equals(arg, "--timeout", StringComparison.OrdinalIgnoreCase))
        {
            if (index + 1 >= args.Length)
                throw new InvalidOperationException("Missing value for --timeout.");

            options = options with { Timeout = ParseTimeout(args[++index]) };
            return true;
        }

        return false;
    }

    private static async Task<JsonElement> ReadPayload(string payloadPath, CancellationToken ct)
    {
        // The document is disposed on return, so the root element is cloned to keep a copy that
        // stays valid after the document's buffers are released.
        await using var stream = File.OpenRead(payloadPath);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// A plain integer is read as seconds: "30" gives 30 seconds. Otherwise the value is parsed as
    /// a TimeSpan: "00:01:30" gives 90 seconds. Zero or negative values such as "0" are rejected.
    /// </summary>
    private static TimeSpan ParseTimeout(string value)
    {
        TimeSpan timeSpan;

        if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            timeSpan = TimeSpan.FromSeconds(seconds);
        else if (!TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out timeSpan))
            throw new InvalidOperationException($"Invalid timeout value: {value}");

        if (timeSpan <= TimeSpan.Zero)
            throw new InvalidOperationException("Timeout must be greater than zero.");

        return timeSpan;
    }

    private static string? TryGetArgumentValue(IReadOnlyList<string>? arguments, string name)
    {
        if (arguments is null)
            return null;

        // The loop stops one short of the end, so a name in the last position with no value after
        // it gives null. For example, ["--config", "app.json"] yields "app.json". Matching ignores
        // case, and the first occurrence wins.
        for (var i = 0; i < arguments.Count - 1; i++)
        {
            if (string.Equals(arguments[i], name, StringComparison.OrdinalIgnoreCase))
                return arguments[i + 1];
        }

        return null;
    }

    /// <summary>
    /// Values not listed fall back to the enum member name.
    /// </summary>
    private static string FormatState(InstallationState state) => state switch
    {
        InstallationState.Running => "running",
        InstallationState.Stopped => "stopped",
        InstallationState.Orphaned => "orphaned",
        InstallationState.NotInstalled => "not-installed",
        _ => state.ToString()
    };

    /// <summary>
    /// Whole seconds print compactly: 90 seconds becomes "90s". A fractional value uses the default
    /// TimeSpan text: 1.5 seconds becomes "00:00:01.5000000".
    /// </summary>
    private static string FormatTimeout(TimeSpan timeout)
    {
        if ((timeout.TotalSeconds % 1) != 0)
            return timeout.ToString();

        return $"{timeout.TotalSeconds:0}s";
    }

    /// <summary>
    /// Maps a queue operation back to the command-line verb for usage messages; any other operation
    /// is printed as given.
    /// </summary>
    private static string GetCommandName(string operation) => operation switch
    {
        NodeQueueOperations.StartInstance => "start",
        NodeQueueOperations.StopInstance => "stop",
        NodeQueueOperations.RestartInstance => "restart",
        _ => operation
    };

    private static bool RequiresRunningState(string operation) =>
        operation is NodeQueueOperations.StartInstance or NodeQueueOperations.RestartInstance;

    private static int ShowHelp()
    {
        var exe = "Evviren.Node.exe";

        Console.WriteLine(
$@"Evviren Node

Usage:
    {exe} list
    {exe} status <installationId>
    {exe} diagnose-process <pid>
    {exe} execute <installationId> --payload <path> [--wait] [--timeout <seconds|timespan>]
    {exe} start <installationId> [--wait] [--timeout <seconds|timespan>]
    {exe} stop <installationId> [--wait] [--timeout <seconds|timespan>]
    {exe} restart <installationId> [--wait] [--timeout <seconds|timespan>]

Examples:
    {exe} execute test1 --payload install-agent-test1-payload.json
    {exe} status test1
    {exe} diagnose-process 1234
    {exe} stop test1 --wait --timeout 30");

        return 0;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    /// <summary>
    /// Windows paths compare without regard to case; other systems compare exactly.
    /// </summary>
    private static StringComparison PathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private sealed record ExecuteCommandOptions(string PayloadPath, QueueCommandOptions Queue);

    /// <summary>
    /// Without --wait or --timeout, commands return right after queueing, and a bare --wait waits
    /// up to 60 seconds.
    /// </summary>
    private sealed record QueueCommandOptions(bool Wait, TimeSpan Timeout)
    {
        public static QueueCommandOptions Default { get; } = new(
            Wait: false,
            Timeout: TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Snapshot printed by status, list and the post-wait summary. Manifest fields are null when
    /// there is no manifest, and process fields are null when no process was matched.
    /// </summary>
    private sealed record InstallationStatus(
        string InstallationId,
        InstallationState State,
        string? Kind,
        string? PackageId,
        string? Version,
        string? ReleaseId,
        string? CurrentPath,
        string? DataPath,
        int? SystemProcessId,
        DateTimeOffset? StartedAtUtc,
        string? ExecutablePath,
        string ManifestPath,
        string LogsPath,      
        string? ConfigPath = null,
        string? StdoutLogPath = null,
        string? StderrLogPath = null);

    /// <summary>
    /// NotInstalled means no manifest and no process; Stopped means a manifest but no process;
    /// Running means a manifest and a process; Orphaned means a process without a manifest.
    /// </summary>
    private enum InstallationState
    {
        NotInstalled,
        Stopped,
        Running,
        Orphaned
    }
}
