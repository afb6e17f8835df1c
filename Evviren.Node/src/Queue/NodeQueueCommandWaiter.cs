/*
 * Waits until a queued item's file name shows up in the done or failed queue folder, or until a
 * timeout passes. WaitForCompletion checks both folders and, between checks, blocks on a
 * semaphore. Two file system watchers release that semaphore when a matching file is created in or
 * renamed into those folders. The wait wakes at least every five seconds, so a missed event only
 * delays the result. A completed item yields its done path; a failed one yields its failed path
 * plus the text of a neighbouring ".error.txt" file when readable; a timeout reports which queue
 * folder holds the file now.
 */
using Evviren.Node.Configuration;

namespace Evviren.Node.Queue;

public sealed class NodeQueueCommandWaiter
{
    private readonly NodePathProvider PathProvider;

    public NodeQueueCommandWaiter(NodePathProvider pathProvider)
    {
        PathProvider = pathProvider;
    }

    public async Task<NodeQueueCommandWaitResult> WaitForCompletion(
        string queuedPath,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The folders must exist before the watchers are built, because FileSystemWatcher rejects
        // a directory that does not exist.
        PathProvider.EnsureDirectories();

        // Only the bare name is tracked, since the item is looked for under the same name in other
        // queue folders.
        var fileName = Path.GetFileName(queuedPath);
        var startedAt = DateTimeOffset.UtcNow;
        // Starts at zero; each matching event adds one, so a wait returns at once if an event
        // arrived before the wait began.
        using var signal = new SemaphoreSlim(0);

        // Watchers are active before the first check, so a file landing between a check and the
        // next wait still wakes the loop.
        using var doneWatcher = CreateWatcher(PathProvider.DoneQueuePath, fileName, signal);
        using var failedWatcher = CreateWatcher(PathProvider.FailedQueuePath, fileName, signal);

        while (true)
        {
            var resolved = TryResolve(fileName);

            if (resolved is not null)
            {
                return resolved;
            }

            var elapsed = DateTimeOffset.UtcNow - startedAt;
            var remaining = timeout - elapsed;

            // A zero or negative timeout still gets one folder check before reporting TimedOut.
            if (remaining <= TimeSpan.Zero)
            {
                return new NodeQueueCommandWaitResult(
                    NodeQueueCommandWaitStatus.TimedOut,
                    null,
                    null,
                    GetCurrentState(fileName));
            }

            // Caps each wait at five seconds: with 12 s left it waits 5 s, with 3 s left it waits
            // 3 s. The wait's result is ignored because the loop rechecks the folders either way;
            // cancellation throws from the wait.
            var waitChunk = remaining < TimeSpan.FromSeconds(5)
                ? remaining
                : TimeSpan.FromSeconds(5);

            await signal.WaitAsync(waitChunk, ct);

            // Several events can stack up for one file; clearing them makes the next wait block
            // until a new event arrives.
            Drain(signal);
        }
    }

    private NodeQueueCommandWaitResult? TryResolve(string fileName)
    {
        // Done is checked before failed, so if the name exists in both, the result is Completed.
        var donePath = Path.Combine(PathProvider.DoneQueuePath, fileName);

        if (File.Exists(donePath))
        {
            return new NodeQueueCommandWaitResult(
                NodeQueueCommandWaitStatus.Completed,
                donePath,
                null,
                "done");
        }

        var failedPath = Path.Combine(PathProvider.FailedQueuePath, fileName);

        if (File.Exists(failedPath))
        {
            return new NodeQueueCommandWaitResult(
                NodeQueueCommandWaitStatus.Failed,
                failedPath,
                TryReadError(failedPath),
                "failed");
        }

        return null;
    }

    /// <summary>
    /// Used only on timeout; it checks pending, processing, done and failed in that order and
    /// returns "unknown" when none holds the name.
    /// </summary>
    private string GetCurrentState(string fileName)
    {
        if (File.Exists(Path.Combine(PathProvider.PendingQueuePath, fileName)))
        {
            return "pending";
        }

        if (File.Exists(Path.Combine(PathProvider.ProcessingQueuePath, fileName)))
        {
            return "processing";
        }

        if (File.Exists(Path.Combine(PathProvider.DoneQueuePath, fileName)))
        {
            return "done";
        }

        if (File.Exists(Path.Combine(PathProvider.FailedQueuePath, fileName)))
        {
            return "failed";
        }

        return "unknown";
    }

    /// <summary>
    /// The "*.json" filter keeps ".error.txt" and ".tmp" files from raising signals. Created and
    /// Renamed are handled; for a rename, args.Name is the new name.
    /// </summary>
    private static FileSystemWatcher CreateWatcher(
        string directoryPath,
        string fileName,
        SemaphoreSlim signal)
    {
        var watcher = new FileSystemWatcher(directoryPath)
        {
            Filter = "*.json",
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
        };

        watcher.Created += (_, args) => OnFileSystemEvent(args);
        watcher.Renamed += (_, args) => OnFileSystemEvent(args);

        watcher.EnableRaisingEvents = true;

        return watcher;

        void OnFileSystemEvent(FileSystemEventArgs args)
        {
            // Events for other items in the same folder are dropped; the match ignores case.
            if (!string.Equals(args.Name, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            signal.Release();
        }
    }

    /// <summary>
    /// Wait(0) takes one count without blocking and returns false once the count is zero, ending
    /// the loop.
    /// </summary>
    private static void Drain(SemaphoreSlim signal)
    {
        while (signal.Wait(0))
        {
        }
    }

    /// <summary>
    /// The error file name is the failed path plus ".error.txt", the same name
    /// NodeQueueFileStore.MoveToFailed gives it. Any read failure yields null, so a Failed result
    /// is still returned.
    /// </summary>
    private static string? TryReadError(string failedPath)
    {
        var errorPath = failedPath + ".error.txt";

        if (!File.Exists(errorPath))
        {
            return null;
        }

        try
        {
            return File.ReadAllText(errorPath);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// ResultPath is null on timeout. ErrorMessage is set only for failures. CurrentState holds "done"
/// or "failed" when resolved, or the folder found on timeout.
/// </summary>
public sealed record NodeQueueCommandWaitResult(
    NodeQueueCommandWaitStatus Status,
    string? ResultPath,
    string? ErrorMessage,
    string? CurrentState);
