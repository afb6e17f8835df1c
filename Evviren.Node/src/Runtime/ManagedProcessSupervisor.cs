using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Evviren.Common;
using Evviren.Node.Abstractions.Installations;
using Evviren.Node.Contracts;
using Evviren.Node.ProcessControl;
using Evviren.Node.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evviren.Node.Runtime;

/// <summary>
/// Starts and stops the processes of installed components, and restarts the ones it started by
/// their RestartPolicy while the host runs.
/// </summary>
public sealed class ManagedProcessSupervisor
{
    /// <summary>
    /// How long Stop tries to reach the control pipe before it kills the process instead.
    /// </summary>
    private static readonly TimeSpan PipeConnectTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Pause before a restart, so a process that fails at once does not spin.
    /// </summary>
    private static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(2);

    private readonly ManagedProcessDiscovery ProcessDiscovery;
    private readonly IHostApplicationLifetime Lifetime;
    private readonly OptimizedLogger<ManagedProcessSupervisor> Logger;
    private readonly SemaphoreSlim Gate = new(1, 1);
    private readonly Dictionary<string, StartedProcess> Started = new(StringComparer.OrdinalIgnoreCase);

    public ManagedProcessSupervisor(
        ManagedProcessDiscovery processDiscovery,
        IHostApplicationLifetime lifetime,
        ILogger<ManagedProcessSupervisor> logger)
    {
        ProcessDiscovery = processDiscovery;
        Lifetime = lifetime;
        Logger = new OptimizedLogger<ManagedProcessSupervisor>(logger);
    }

    /// <summary>
    /// Runs manifest.Process with stdout and stderr appended to log files under the layout's logs
    /// folder and writes runtime/process.json; does nothing when the instance already runs.
    /// </summary>
    public async Task Start(NodeInstallationLayout layout, InstalledComponentManifest manifest, CancellationToken ct)
    {
        await Gate.WaitAsync(ct);
        try
        {
            await StartUnderGate(layout, manifest, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Start's work; the caller holds Gate.
    /// </summary>
    private async Task StartUnderGate(NodeInstallationLayout layout, InstalledComponentManifest manifest, CancellationToken ct)
    {
        var definition = GetDefinition(layout, manifest);
        var runningId = FindRunningProcessId(layout);
        if (runningId is not null)
        {
            Logger.LogInformation(
                "Instance {InstallationId} is already running with PID {ProcessId}.",
                layout.InstallationId,
                runningId);
            return;
        }

        Directory.CreateDirectory(layout.LogsPath);
        Directory.CreateDirectory(layout.RuntimePath);

        var startInfo = new ProcessStartInfo(definition.ExecutablePath)
        {
            WorkingDirectory = definition.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        foreach (var argument in definition.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        var stdoutPath = Path.Combine(layout.LogsPath, "process.stdout.log");
        var stderrPath = Path.Combine(layout.LogsPath, "process.stderr.log");

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Process did not start: {definition.ExecutablePath}");

        var started = new StartedProcess(
            process,
            CopyToFile(process.StandardOutput.BaseStream, stdoutPath),
            CopyToFile(process.StandardError.BaseStream, stderrPath));
        Started[layout.InstallationId] = started;

        var state = new ManagedProcessRuntimeState
        {
            ProcessId = definition.Id,
            SystemProcessId = process.Id,
            ExecutablePath = definition.ExecutablePath,
            StartedAtUtc = DateTimeOffset.UtcNow,
            StdoutLogPath = stdoutPath,
            StderrLogPath = stderrPath
        };

        await File.WriteAllTextAsync(
            GetRuntimeStatePath(layout),
            JsonSerializer.Serialize(state, SerializerOptions.Default),
            ct);

        Logger.LogInformation(
            "Started instance {InstallationId} with PID {ProcessId}: {ExecutablePath}",
            layout.InstallationId,
            process.Id,
            definition.ExecutablePath);

        _ = WatchExit(layout, manifest, started);
    }

    /// <summary>
    /// Asks the process to shut down over its control pipe, waits up to Control.ShutdownTimeout,
    /// then kills the whole process tree; does nothing when the instance is not running.
    /// </summary>
    public async Task Stop(NodeInstallationLayout layout, InstalledComponentManifest manifest, CancellationToken ct)
    {
        var definition = GetDefinition(layout, manifest);

        await Gate.WaitAsync(ct);
        try
        {
            // Marked before anything else, so the exit watcher does not restart it.
            if (Started.Remove(layout.InstallationId, out var started))
            {
                started.Stopping = true;
            }

            var runningId = FindRunningProcessId(layout);
            if (runningId is null)
            {
                Logger.LogInformation("Instance {InstallationId} is not running.", layout.InstallationId);
                return;
            }

            using var process = Process.GetProcessById(runningId.Value);

            if (definition.Control is not null
                && await TrySendShutdown(definition.Control.PipeName, ct))
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(definition.Control.ShutdownTimeout);
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    Logger.LogWarning(
                        null,
                        "Instance {InstallationId} did not exit within {Timeout} after shutdown; killing it.",
                        layout.InstallationId,
                        definition.Control.ShutdownTimeout);
                }
            }

            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(ct);
            }

            Logger.LogInformation(
                "Stopped instance {InstallationId}, PID {ProcessId}.",
                layout.InstallationId,
                runningId);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static ManagedProcessDefinition GetDefinition(NodeInstallationLayout layout, InstalledComponentManifest manifest)
    {
        return manifest.Process
            ?? throw new InvalidOperationException(
                $"Installation {layout.InstallationId} has no process definition: {layout.ManifestPath}");
    }

    /// <summary>
    /// A process counts as running when this supervisor started it and it has not exited, when
    /// discovery finds one in the installation's release folders, or when the PID saved in
    /// runtime/process.json is alive and its process started no later than the saved start time.
    /// </summary>
    private int? FindRunningProcessId(NodeInstallationLayout layout)
    {
        if (Started.TryGetValue(layout.InstallationId, out var started) && !started.Process.HasExited)
        {
            return started.Process.Id;
        }

        var discovered = ProcessDiscovery.Discover(layout.InstallationId).FirstOrDefault();
        if (discovered is not null)
        {
            return discovered.SystemProcessId;
        }

        var statePath = GetRuntimeStatePath(layout);
        if (!File.Exists(statePath))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<ManagedProcessRuntimeState>(File.ReadAllText(statePath), SerializerOptions.Default);
            if (state is null)
            {
                return null;
            }

            using var process = Process.GetProcessById(state.SystemProcessId);
            // A process that started after the saved start time took over a freed PID.
            return process.HasExited || process.StartTime.ToUniversalTime() > state.StartedAtUtc ? null : process.Id;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or JsonException)
        {
            // GetProcessById throws ArgumentException for a PID that is not running.
            return null;
        }
    }

    /// <summary>
    /// Sends one shutdown request line and reads the one-line answer; false when the pipe cannot
    /// be reached or does not answer in time.
    /// </summary>
    private async Task<bool> TrySendShutdown(string pipeName, CancellationToken ct)
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(PipeConnectTimeout, ct);

            var request = new NodeProcessControlRequest { Command = NodeProcessControlCommands.Shutdown };
            var line = JsonSerializer.Serialize(request, SerializerOptions.Default) + "\n";
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), ct);
            await pipe.FlushAsync(ct);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PipeConnectTimeout);
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var responseLine = await reader.ReadLineAsync(timeout.Token)
                ?? throw new InvalidOperationException($"Pipe {pipeName} closed without a response.");
            var response = JsonSerializer.Deserialize<NodeProcessControlResponse>(responseLine, SerializerOptions.Default);

            if (response is not { Success: true })
            {
                Logger.LogWarning(null, "Shutdown over pipe {PipeName} was refused: {Error}", pipeName, response?.ErrorMessage);
                return false;
            }

            return true;
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            Logger.LogWarning(exception, "Cannot send shutdown over pipe {PipeName}.", pipeName);
            return false;
        }
    }

    /// <summary>
    /// After a process this supervisor started ends by itself, starts it again when its policy
    /// says so (OnFailure: non-zero exit code; Always) and the host is not stopping.
    /// </summary>
    private async Task WatchExit(NodeInstallationLayout layout, InstalledComponentManifest manifest, StartedProcess started)
    {
        try
        {
            await started.Process.WaitForExitAsync();
            await Task.WhenAll(started.Stdout, started.Stderr);

            var exitCode = started.Process.ExitCode;
            var policy = manifest.Process!.RestartPolicy;
            Logger.LogInformation(
                "Instance {InstallationId} exited with code {ExitCode}.",
                layout.InstallationId,
                exitCode);

            var restart = policy == RestartPolicy.Always || (policy == RestartPolicy.OnFailure && exitCode != 0);
            if (!restart || started.Stopping || Lifetime.ApplicationStopping.IsCancellationRequested)
            {
                return;
            }

            await Task.Delay(RestartDelay, Lifetime.ApplicationStopping);

            await Gate.WaitAsync(Lifetime.ApplicationStopping);
            try
            {
                // A stop, or a start of a new process, since the exit cancels the restart.
                if (started.Stopping || !Started.TryGetValue(layout.InstallationId, out var current) || current != started)
                {
                    return;
                }

                Logger.LogInformation(
                    "Restarting instance {InstallationId} by restart policy {RestartPolicy}.",
                    layout.InstallationId,
                    policy);
                await StartUnderGate(layout, manifest, Lifetime.ApplicationStopping);
            }
            finally
            {
                Gate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Logger.LogWarning(exception, "Restart of instance {InstallationId} failed.", layout.InstallationId);
        }
    }

    private static async Task CopyToFile(Stream source, string path)
    {
        // Unbuffered, so what the process writes is in the file at once.
        await using var target = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, bufferSize: 0);
        await source.CopyToAsync(target);
    }

    private static string GetRuntimeStatePath(NodeInstallationLayout layout) => Path.Combine(layout.RuntimePath, "process.json");

    private sealed class StartedProcess(Process process, Task stdout, Task stderr)
    {
        public Process Process { get; } = process;

        public Task Stdout { get; } = stdout;

        public Task Stderr { get; } = stderr;

        public bool Stopping { get; set; }
    }
}
