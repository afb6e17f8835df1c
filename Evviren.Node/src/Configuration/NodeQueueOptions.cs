/*
 * Queue settings: by default a two-second poll interval, with file-system watching on.
 */
namespace Evviren.Node.Configuration;

public sealed class NodeQueueOptions
{
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    public bool UseFileSystemWatcher { get; set; } = true;
}
