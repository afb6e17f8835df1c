/*
 * Finds running OS processes whose executable sits under the node's installations directory in the
 * layout <installationId>/versions/<releaseId>/<exe>, and reports their installation and release
 * ids. Discover walks every process, disposes each one, and skips any that throw while being
 * inspected. TryDiscover does the actual path matching. Diagnose looks at a single process id and
 * records in Reason the step that matched or failed. When the executable path is unreadable or
 * lies outside the root, it falls back to scanning process.json runtime state files for the same
 * system process id.
 */
using System.Diagnostics;
using System.Text.Json;
using Evviren.Common;
using Evviren.Node.Configuration;
using Evviren.Node.Serialization;
using Microsoft.Extensions.Logging;

namespace Evviren.Node.Runtime;

public sealed class ManagedProcessDiscovery
{
    /// <summary>
    /// InstallationsPath is read and normalized with GetFullPath on each Discover and Diagnose
    /// call, not cached at construction.
    /// </summary>
    private readonly NodePathProvider Paths;
    private readonly OptimizedLogger<ManagedProcessDiscovery> Logger;

    public ManagedProcessDiscovery(NodePathProvider paths, ILogger<ManagedProcessDiscovery> logger)
    {
        Paths = paths;
        Logger = new OptimizedLogger<ManagedProcessDiscovery>(logger);
    }

    /// <summary>
    /// Returns an empty list without enumerating any process when the installations directory does
    /// not exist. Otherwise it returns one entry per matching process, in the order
    /// Process.GetProcesses yields them.
    /// </summary>
    public IReadOnlyList<DiscoveredManagedProcess> Discover()
    {
        List<DiscoveredManagedProcess> discovered = [];
        var installationsPath = Path.GetFullPath(Paths.InstallationsPath);
        if (!Directory.Exists(installationsPath))
        {
            return discovered;
        }

        foreach (Process process in Process.GetProcesses())
        {
            // The using block disposes each process handle even when TryDiscover throws, so one
            // failing process does not leak handles or abort the scan.
            using (process)
            {
                try
                {
                    DiscoveredManagedProcess? item = TryDiscover(process, installationsPath);
                    if (item is not null)
                    {
                        discovered.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // TryGetProcessId is used because Id itself can throw for a process that has
                    // exited, in which case the log records a null id.
                    Logger.LogDebug(ex, "Could not inspect process while discovering managed processes. SystemProcessId: {SystemProcessId}", TryGetProcessId(process));
                }
            }
        }

        return discovered;
    }

    /// <summary>
    /// Runs a full process scan on every call. The argument is compared, ignoring case, against the
    /// id returned by Sanitizer.FileName, not against the raw directory name.
    /// </summary>
    public IReadOnlyList<DiscoveredManagedProcess> Discover(string installationId)
    {
        return [.. Discover().Where(x => string.Equals(x.InstallationId, installationId, StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>
    /// Any failure to open the process, such as an id with no running process, becomes a diagnostic
    /// with Discovered false instead of an exception.
    /// </summary>
    public ManagedProcessDiscoveryDiagnostic Diagnose(int processId)
    {
        var installationsPath = Path.GetFullPath(Paths.InstallationsPath);

        try
        {
            using Process process = Process.GetProcessById(processId);
            return Diagnose(process, installationsPath);
        }
        catch (Exception ex)
        {
            return new ManagedProcessDiscoveryDiagnostic
            {
                ProcessId = processId,
                InstallationsPath = installationsPath,
                Discovered = false,
                Reason = $"Cannot inspect process: {ex.GetType().Name}: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Example: root /opt/inst and executable /opt/inst/app1/versions/r42/bin/app give parts [app1,
    /// versions, r42, bin, app], so the installation is app1 and the release r42. Deeper subfolders
    /// after the release are accepted, but app1/versions/app has only three parts and is rejected.
    /// </summary>
    private DiscoveredManagedProcess? TryDiscover(Process process, string installationsPath)
    {
        var executablePath = TryGetExecutablePath(process);
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        // GetFullPath resolves ".." segments before the containment check, so a path that escapes
        // the root is not matched.
        var fullExecutablePath = Path.GetFullPath(executablePath);
        if (!IsPathBelow(fullExecutablePath, installationsPath))
        {
            return null;
        }

        var relativePath = Path.GetRelativePath(installationsPath, fullExecutablePath);
        // Both separator kinds are split on, and RemoveEmptyEntries drops the empty pieces left by
        // doubled separators.
        var parts = relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4)
        {
            return null;
        }

        if (!string.Equals(parts[1], "versions", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var installationId = Sanitizer.FileName(parts[0]);
        var releaseId = Sanitizer.FileName(parts[2]);
        return new DiscoveredManagedProcess
        {
            InstallationId = installationId,
            ReleaseId = releaseId,
            SystemProcessId = process.Id,
            ExecutablePath = fullExecutablePath,
            StartedAtUtc = TryGetStartedAtUtc(process)
        };
    }

    /// <summary>
    /// Follows the same steps as TryDiscover but returns a reason at each failure. The runtime
    /// state fallback is tried only when the path is missing or outside the root, never for layout
    /// mismatches.
    /// </summary>
    private ManagedProcessDiscoveryDiagnostic Diagnose(Process process, string installationsPath)
    {
        // Falls back to 0 when reading Id throws.
        var processId = TryGetProcessId(process) ?? 0;
        var executablePath = TryGetExecutablePath(process);
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            ManagedProcessDiscoveryDiagnostic? diagnostic = TryDiagnoseFromRuntimeState(processId, installationsPath, "Process executable path is not available through Process.MainModule, but runtime state matched the process id.");
            if (diagnostic is not null)
            {
                return diagnostic;
            }

            return new ManagedProcessDiscoveryDiagnostic
            {
                ProcessId = processId,
                InstallationsPath = installationsPath,
                Discovered = false,
                Reason = "Process executable path is not available through Process.MainModule."
            };
        }

        var fullExecutablePath = Path.GetFullPath(executablePath);
        if (!IsPathBelow(fullExecutablePath, installationsPath))
        {
            ManagedProcessDiscoveryDiagnostic? diagnostic = TryDiagnoseFromRuntimeState(processId, installationsPath, "Process executable is not under Node installations path, but runtime state matched the process id.");
            if (diagnostic is not null)
            {
                return diagnostic;
            }

            return new ManagedProcessDiscoveryDiagnostic
            {
                ProcessId = processId,
                InstallationsPath = installationsPath,
                ExecutablePath = fullExecutablePath,
                Discovered = false,
                Reason = "Process executable is not under Node installations path."
            };
        }

        var relativePath = Path.GetRelativePath(installationsPath, fullExecutablePath);
        var parts = relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4)
        {
            return new ManagedProcessDiscoveryDiagnostic
            {
                ProcessId = processId,
                InstallationsPath = installationsPath,
                ExecutablePath = fullExecutablePath,
                RelativePath = relativePath,
                Discovered = false,
                Reason = "Relative executable path does not match '<installationId>\\versions\\<releaseId>\\<exe>'."
            };
        }

        if (!string.Equals(parts[1], "versions", StringComparison.OrdinalIgnoreCase))
        {
            return new ManagedProcessDiscoveryDiagnostic
            {
                ProcessId = processId,
                InstallationsPath = installationsPath,
                ExecutablePath = fullExecutablePath,
                RelativePath = relativePath,
                Discovered = false,
                Reason = "Second relative path segment is not 'versions'."
            };
        }

        return new ManagedProcessDiscoveryDiagnostic
        {
            ProcessId = processId,
            InstallationsPath = installationsPath,
            ExecutablePath = fullExecutablePath,
            RelativePath = relativePath,
            InstallationId = Sanitizer.FileName(parts[0]),
            ReleaseId = Sanitizer.FileName(parts[2]),
            StartedAtUtc = TryGetStartedAtUtc(process),
            Discovered = true,
            Reason = "Process matches Node installation layout."
        };
    }

    /// <summary>
    /// Recursively reads every process.json under the root and silently skips files that cannot be
    /// read or parsed. The first file whose SystemProcessId equals processId wins, so the result
    /// depends on enumeration order if several match. Every call rereads all of these files.
    /// </summary>
    private ManagedProcessDiscoveryDiagnostic? TryDiagnoseFromRuntimeState(int processId, string installationsPath, string reason)
    {
        if (!Directory.Exists(installationsPath))
        {
            return null;
        }

        foreach (var runtimeStatePath in Directory.EnumerateFiles(installationsPath, "process.json", SearchOption.AllDirectories))
        {
            ManagedProcessRuntimeState? state;
            try
            {
                state = JsonSerializer.Deserialize<ManagedProcessRuntimeState>(File.ReadAllText(runtimeStatePath), SerializerOptions.Default);
            }
            catch
            {
                continue;
            }

            // A null state compares as not equal and is skipped, which is why state can be
            // dereferenced below without a null check.
            if (state?.SystemProcessId != processId)
            {
                continue;
            }

            // May be null when the file is not at <installationId>/runtime/..., yet the result is
            // still reported as Discovered.
            var installationId = TryResolveInstallationIdFromRuntimeStatePath(runtimeStatePath, installationsPath);
            var executablePath = string.IsNullOrWhiteSpace(state.ExecutablePath) ? null : Path.GetFullPath(state.ExecutablePath);
            // Stays null when the recorded executable lies outside the root, which in turn makes
            // ReleaseId null.
            var relativePath = executablePath is not null && IsPathBelow(executablePath, installationsPath)
                ? Path.GetRelativePath(installationsPath, executablePath)
                : null;

            return new ManagedProcessDiscoveryDiagnostic
            {
                ProcessId = processId,
                InstallationsPath = installationsPath,
                ExecutablePath = executablePath,
                RelativePath = relativePath,
                InstallationId = installationId,
                ReleaseId = ResolveReleaseId(relativePath),
                StartedAtUtc = state.StartedAtUtc,
                RuntimeStatePath = runtimeStatePath,
                Discovered = true,
                Reason = reason
            };
        }

        return null;
    }

    /// <summary>
    /// Example: app1/runtime/process.json splits into [app1, runtime, process.json] and yields
    /// app1. A process.json placed directly in app1 has only two parts and yields null.
    /// </summary>
    private static string? TryResolveInstallationIdFromRuntimeStatePath(string runtimeStatePath, string installationsPath)
    {
        var relativePath = Path.GetRelativePath(installationsPath, runtimeStatePath);
        var parts = relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !string.Equals(parts[1], "runtime", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Sanitizer.FileName(parts[0]);
    }

    /// <summary>
    /// Applies the same four-part versions rule as TryDiscover, so ids agree between the live path
    /// and the runtime state fallback.
    /// </summary>
    private static string? ResolveReleaseId(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var parts = relativePath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4 || !string.Equals(parts[1], "versions", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Sanitizer.FileName(parts[2]);
    }

    /// <summary>
    /// Reading MainModule can throw for processes the caller may not access or that have exited.
    /// Both cases collapse to null, which callers treat as "path unavailable".
    /// </summary>
    private static string? TryGetExecutablePath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// StartTime throws for exited or inaccessible processes. The converted UTC DateTime produces
    /// an offset of zero.
    /// </summary>
    private static DateTimeOffset? TryGetStartedAtUtc(Process process)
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

    private static int? TryGetProcessId(Process process)
    {
        try
        {
            return process.Id;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A separator is appended to the root so that /opt/inst2/x is not counted as below /opt/inst.
    /// The root path itself is therefore not below itself either.
    /// </summary>
    private static bool IsPathBelow(string path, string rootPath)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, PathComparison);
    }

    /// <summary>
    /// Windows paths are compared ignoring case, all other platforms ordinally.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}

/// <summary>
/// Failed diagnostics still carry every field resolved before the failing step. RuntimeStatePath is
/// set only by the process.json fallback.
/// </summary>
public sealed record ManagedProcessDiscoveryDiagnostic
{
    public required int ProcessId { get; init; }

    public required string InstallationsPath { get; init; }

    public string? ExecutablePath { get; init; }

    public string? RelativePath { get; init; }

    public string? InstallationId { get; init; }

    public string? ReleaseId { get; init; }

    public DateTimeOffset? StartedAtUtc { get; init; }

    public string? RuntimeStatePath { get; init; }

    public bool Discovered { get; init; }

    public required string Reason { get; init; }
}

/// <summary>
/// Deserialized from process.json files. Because every member is required, a file missing any of
/// them fails to deserialize and is skipped by the fallback scan. Only SystemProcessId,
/// ExecutablePath and StartedAtUtc are read here.
/// </summary>
public sealed record ManagedProcessRuntimeState
{
    public required string ProcessId { get; init; }

    public required int SystemProcessId { get; init; }

    public required string ExecutablePath { get; init; }

    public required DateTimeOffset StartedAtUtc { get; init; }

    public required string StdoutLogPath { get; init; }

    public required string StderrLogPath { get; init; }
}
