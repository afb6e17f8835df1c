/*
 * Node settings: an optional root path override plus queue settings.
 */
namespace Evviren.Node.Configuration;

public sealed class NodeOptions
{
    public const string DefaultSectionName = "Node";

    public string? RootPath { get; set; }

    public NodeQueueOptions Queue { get; set; } = new();
}
