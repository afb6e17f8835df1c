/*
 * Stores queue items as JSON files that pass through the pending, processing, done and failed
 * folders. Enqueue writes an item under a time-ordered name, and GetPendingFiles lists pending
 * files in name order. MoveToProcessing claims a file, ReadItem deserializes it, and MoveToDone or
 * MoveToFailed files it away; the failed path also leaves the exception text beside it. A name
 * clash in the processing, done or failed folder gets a GUID suffix instead of overwriting.
 */
using System.Text.Json;
using Evviren.Common;
using Evviren.Node.Configuration;
using Evviren.Node.Serialization;
using Microsoft.Extensions.Logging;

namespace Evviren.Node.Queue;

public sealed class NodeQueueFileStore
{
    private readonly NodePathProvider PathProvider;
    private readonly OptimizedLogger<NodeQueueFileStore> Logger;

    public NodeQueueFileStore(
        NodePathProvider pathProvider,
        ILogger<NodeQueueFileStore> logger)
    {
        PathProvider = pathProvider;
        Logger = new OptimizedLogger<NodeQueueFileStore>(logger);
    }

    public async Task<string> Enqueue(
        NodeQueueItem item,
        CancellationToken ct)
    {
        PathProvider.EnsureDirectories();

        // The millisecond timestamp prefix makes names sort by enqueue time; the request id in "N"
        // form (32 hex digits, no hyphens) separates items made in the same millisecond.
        var fileName = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{item.Operation}-{item.InstallationId}-{item.RequestId:N}.json";
        fileName = Sanitizer.FileName(fileName);

        // Writing to a ".tmp" name first keeps the half-written file out of the "*.json" pending
        // listing until the move publishes it whole.
        var temporaryPath = Path.Combine(PathProvider.PendingQueuePath, fileName + ".tmp");
        var finalPath = Path.Combine(PathProvider.PendingQueuePath, fileName);

        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(
                stream,
                item,
                SerializerOptions.Default,
                ct);
        }

        // File.Move without overwrite throws if a file with the final name already exists.
        File.Move(temporaryPath, finalPath);

        return finalPath;
    }

    public IReadOnlyList<string> GetPendingFiles()
    {
        PathProvider.EnsureDirectories();

        // All entries share one folder, so this case-insensitive ordinal sort follows the
        // timestamp prefix: the smaller timestamp comes first.
        return Directory
            .EnumerateFiles(PathProvider.PendingQueuePath, "*.json")
            .OrderBy(static x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public string MoveToProcessing(string pendingFilePath)
    {
        var fileName = Path.GetFileName(pendingFilePath);
        var processingPath = Path.Combine(PathProvider.ProcessingQueuePath, fileName);

        if (File.Exists(processingPath))
        {
            // For example, "x.json" becomes "x-" plus 32 hex digits plus ".json".
            var uniqueFileName = $"{Path.GetFileNameWithoutExtension(fileName)}-{Guid.NewGuid():N}.json";
            processingPath = Path.Combine(PathProvider.ProcessingQueuePath, uniqueFileName);
        }

        // Throws if the pending file no longer exists at that path.
        File.Move(pendingFilePath, processingPath);

        return processingPath;
    }

    public async Task<NodeQueueItem> ReadItem(string processingFilePath, CancellationToken ct)
    {
        await using var stream = File.OpenRead(processingFilePath);

        // JSON whose value is null becomes InvalidOperationException; malformed JSON throws from
        // the serializer itself.
        return await JsonSerializer.DeserializeAsync<NodeQueueItem>(
                   stream,
                   SerializerOptions.Default,
                   ct)
               ?? throw new InvalidOperationException("Queue item JSON is empty or invalid.");
    }

    public void MoveToDone(string processingFilePath)
    {
        MoveFinal(processingFilePath, PathProvider.DoneQueuePath, "done");
    }

    /// <summary>
    /// The error file is written beside the processing file first, then moved ahead of the order
    /// so both share one base name in the failed folder and a waiter that sees the order finds
    /// its error.
    /// </summary>
    public void MoveToFailed(string processingFilePath, Exception exception)
    {
        var errorPath = processingFilePath + ".error.txt";

        // Overwrites any earlier error text left beside the same processing file.
        File.WriteAllText(errorPath, exception.ToString());

        if (File.Exists(errorPath))
        {
            var targetErrorPath = Path.Combine(
                PathProvider.FailedQueuePath,
                Path.GetFileName(errorPath));

            // An older error file with this name is deleted first, because File.Move here does not
            // overwrite.
            if (File.Exists(targetErrorPath))
            {
                File.Delete(targetErrorPath);
            }

            File.Move(errorPath, targetErrorPath);
        }

        MoveFinal(processingFilePath, PathProvider.FailedQueuePath, "failed");
    }

    private void MoveFinal(string processingFilePath, string targetDirectory, string state)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(targetDirectory);

        var fileName = Path.GetFileName(processingFilePath);
        var targetPath = Path.Combine(targetDirectory, fileName);

        if (File.Exists(targetPath))
        {
            // A clash adds a seconds timestamp and a GUID, so an existing result is never
            // replaced.
            var uniqueFileName =
                $"{Path.GetFileNameWithoutExtension(fileName)}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.json";

            targetPath = Path.Combine(targetDirectory, uniqueFileName);
        }

        Logger.LogInformation(
            "Moving queue item {FilePath} to {State}: {TargetPath}",
            processingFilePath,
            state,
            targetPath);

        File.Move(processingFilePath, targetPath);
    }
}
