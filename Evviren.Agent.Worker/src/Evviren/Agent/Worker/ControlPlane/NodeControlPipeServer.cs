/*
 * Runs as a hosted background service that listens on a named pipe for the node supervisor's ping,
 * status and shutdown commands. ExecuteAsync keeps one waiting server instance, hands each
 * accepted connection to Serve and swaps in a fresh instance, so requests are served one after
 * another within a single loop. Serve reads one request line, Handle maps the command to a
 * response without side effects, and Serve writes that answer before it acts on a shutdown by
 * calling StopApplication on the host lifetime. A failed request is logged and the loop goes on;
 * only cancellation of the stopping token ends it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Evviren.Node.ProcessControl;
using Evviren.Node.Serialization;

namespace Evviren.Agent.Worker.ControlPlane;

/// <summary>
/// Serves the node's supervisor on a named pipe, one request per connection: the client writes one
/// line of JSON NodeProcessControlRequest, the server answers one line of JSON
/// NodeProcessControlResponse and closes. Shutdown answers first, then stops the host.
/// </summary>
public sealed class NodeControlPipeServer : BackgroundService
{
    private readonly string PipeName;
    /// <summary>
    /// Reported in Status responses; the registration takes it from configuration or from the
    /// installation layout.
    /// </summary>
    private readonly string InstallationId;
    private readonly IHostApplicationLifetime Lifetime;
    private readonly ILogger<NodeControlPipeServer> Logger;

    public NodeControlPipeServer(
        string pipeName,
        string installationId,
        IHostApplicationLifetime lifetime,
        ILogger<NodeControlPipeServer> logger)
    {
        PipeName = pipeName;
        InstallationId = installationId;
        Lifetime = lifetime;
        Logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Logger.LogInformation("Serving node control requests on pipe {PipeName}.", PipeName);

        // The next instance is created before a connection is served and closed, so the pipe never
        // goes without a listener and a client connecting right after an answer is not reset.
        var waiting = CreateInstance();

        // Cancellation is also observed inside WaitForConnectionAsync and Serve; this check covers
        // a stop that arrives between iterations.
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? connected = null;

            try
            {
                await waiting.WaitForConnectionAsync(stoppingToken);
                // connected now owns the accepted stream, and the finally block disposes it
                // whether Serve succeeds or throws.
                connected = waiting;
                waiting = CreateInstance();
                await Serve(connected, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only a real stop ends the loop; a cancellation while the stopping token is still
                // live falls through to the general handler below.
                break;
            }
            catch (Exception exception)
            {
                // A malformed request, a client that disconnects or any other failure loses only
                // that one request.
                Logger.LogWarning(exception, "A node control request on pipe {PipeName} failed.", PipeName);

                // connected is null only when WaitForConnectionAsync itself failed, leaving the
                // waiting instance in an unknown state, so it is replaced; if serving failed,
                // waiting is already a fresh instance.
                if (connected is null)
                {
                    await waiting.DisposeAsync();
                    waiting = CreateInstance();
                }
            }
            finally
            {
                if (connected is not null)
                {
                    await connected.DisposeAsync();
                }
            }
        }

        // At exit only the unconnected instance is left, because any served instance was disposed
        // in the finally block.
        await waiting.DisposeAsync();
    }

    private NamedPipeServerStream CreateInstance()
    {
        // MaxAllowedServerInstances lets the spare instance exist alongside the one being served,
        // and Asynchronous supports the awaited, cancellable calls.
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    private async Task Serve(NamedPipeServerStream pipe, CancellationToken ct)
    {
        // leaveOpen leaves disposal of the pipe to ExecuteAsync, which owns it.
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        // Null means the stream ended before any data arrived; the exception reaches
        // ExecuteAsync's handler and no reply is sent.
        var line = await reader.ReadLineAsync(ct)
            ?? throw new InvalidOperationException($"Pipe {PipeName} closed before a request line arrived.");
        // A JSON literal null deserializes to null and fails here, while malformed JSON throws
        // from the serializer instead.
        var request = JsonSerializer.Deserialize<NodeProcessControlRequest>(line, SerializerOptions.Default)
            ?? throw new InvalidOperationException($"Pipe {PipeName} received an empty request: {line}");

        // An unknown command does not throw; it comes back as a failure response carrying the
        // command's text.
        var response = Handle(request.Command);
        // The trailing newline ends the answer for a client that reads a single line.
        var responseLine = JsonSerializer.Serialize(response, SerializerOptions.Default) + "\n";
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(responseLine), ct);
        await pipe.FlushAsync(ct);

        if (OperatingSystem.IsWindows())
        {
            // Closing a Windows pipe end may drop what the client has not read yet.
            pipe.WaitForPipeDrain();
        }

        // The shutdown happens only after the answer is flushed, so the supervisor gets its
        // confirmation first; StopApplication then cancels stoppingToken, which ends the accept
        // loop.
        if (response.Success && request.Command == NodeProcessControlCommands.Shutdown)
        {
            Logger.LogInformation("Shutdown requested on pipe {PipeName}.", PipeName);
            Lifetime.StopApplication();
        }
    }

    /// <summary>
    /// StartedAtUtc comes from the operating system's process start time, and Version is null when
    /// the entry assembly carries no informational version attribute.
    /// </summary>
    private NodeProcessControlResponse Handle(string command)
    {
        return command switch
        {
            NodeProcessControlCommands.Ping or NodeProcessControlCommands.Shutdown =>
                new NodeProcessControlResponse { Success = true },
            NodeProcessControlCommands.Status => new NodeProcessControlResponse
            {
                Success = true,
                Status = new NodeProcessStatus
                {
                    InstallationId = InstallationId,
                    ProcessId = Environment.ProcessId,
                    StartedAtUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime(),
                    Version = Assembly.GetEntryAssembly()
                        ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion
                }
            },
            _ => new NodeProcessControlResponse
            {
                Success = false,
                ErrorMessage = $"Unknown node control command: {command}"
            }
        };
    }
}
