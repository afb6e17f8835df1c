/*
 * Starts the control service and a worker whose node section names a fresh pipe. The test then
 * speaks the node control protocol over that named pipe, checking ping, status and unknown-command
 * replies. A final shutdown must end the worker with exit code 0.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Evviren.Node.ProcessControl;
using Evviren.Node.Serialization;
using Evviren.Tests.Support;

namespace Evviren.Tests.Worker;

/// <summary>
/// The node control pipe of a running worker, spoken to as the node's supervisor does.
/// </summary>
public sealed class WorkerControlPipeTests
{
    [Fact]
    public async Task Pipe_answers_ping_status_and_unknown_commands_and_shutdown_ends_the_worker()
    {
        await using var service = await ControlServiceHost.Start();
        // A random suffix keeps concurrent or repeated runs from colliding on one pipe name.
        var pipeName = "evviren-test-" + Guid.NewGuid().ToString("N")[..8];
        using var worker = WorkerProcess.Start(service.BaseUrl, service.ApiKey, new
        {
            node = new { installationId = "w1", pipeName }
        });

        Assert.True((await Send(pipeName, NodeProcessControlCommands.Ping)).Success);

        var status = await Send(pipeName, NodeProcessControlCommands.Status);
        Assert.Equal("w1", status.Status!.InstallationId);
        // Status must come from the separate worker process, not from the test process.
        Assert.NotEqual(Environment.ProcessId, status.Status.ProcessId);
        Assert.False(string.IsNullOrEmpty(status.Status.Version));

        var unknown = await Send(pipeName, "reboot");
        Assert.False(unknown.Success);
        Assert.Contains("reboot", unknown.ErrorMessage);

        Assert.True((await Send(pipeName, NodeProcessControlCommands.Shutdown)).Success);
        // Shutdown is acknowledged over the pipe first, and then the worker must exit with code 0
        // within 15 seconds.
        Assert.Equal(0, await worker.WaitForExit(TimeSpan.FromSeconds(15)));
    }

    /// <summary>
    /// Opens a fresh connection for each command, writes one newline-terminated JSON request and
    /// reads one line back as the reply. If the pipe closes without a line, the empty string fails
    /// deserialization.
    /// </summary>
    private static async Task<NodeProcessControlResponse> Send(string pipeName, string command)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(TimeSpan.FromSeconds(30), CancellationToken.None);
        var request = JsonSerializer.Serialize(new NodeProcessControlRequest { Command = command }, SerializerOptions.Default);
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(request + "\n"));

        using var reader = new StreamReader(pipe);
        return JsonSerializer.Deserialize<NodeProcessControlResponse>(await reader.ReadLineAsync() ?? "", SerializerOptions.Default)!;
    }
}
