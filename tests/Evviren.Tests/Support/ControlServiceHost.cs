using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evviren.Contracts.Json;
using Evviren.ControlService;

namespace Evviren.Tests.Support;

/// <summary>
/// Runs the stand-in control service as its own process from the test output folder, on a port the
/// system picks, and reads its queue through the /stub routes. Disposing kills the process.
/// </summary>
public sealed class ControlServiceHost : IAsyncDisposable, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();
    private readonly Process Process;
    private readonly List<string> Lines = [];
    private readonly TaskCompletionSource<string> Listening = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ControlServiceHost(string apiKey, int leaseSeconds, int watchSeconds)
    {
        ApiKey = apiKey;
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("ApiKey", apiKey);
        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        foreach (var argument in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "Evviren.ControlService.dll"),
                     "--urls", "http://127.0.0.1:0",
                     "--ApiKey", apiKey,
                     "--LeaseSeconds", leaseSeconds.ToString(),
                     "--WatchSeconds", watchSeconds.ToString()
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        Process.OutputDataReceived += OnLine;
        Process.ErrorDataReceived += OnLine;
        Process.Exited += (_, _) => Listening.TrySetException(new InvalidOperationException("The stand-in control service exited."));
    }

    /// <summary>
    /// Base address without a trailing slash, e.g. http://127.0.0.1:41234.
    /// </summary>
    public string BaseUrl { get; private set; } = "";

    public string ApiKey { get; }

    /// <summary>
    /// Client with BaseAddress and the API key set, for calling any route directly.
    /// </summary>
    public HttpClient Client { get; } = new();

    /// <summary>
    /// What the stand-in has written to stdout and stderr so far.
    /// </summary>
    public string Output
    {
        get
        {
            lock (Lines)
            {
                return string.Join(Environment.NewLine, Lines);
            }
        }
    }

    /// <summary>
    /// Starts the stand-in on a free port and returns once it listens; throws with its output when
    /// it does not within 30 seconds.
    /// </summary>
    public static async Task<ControlServiceHost> Start(string apiKey = "test-key", int leaseSeconds = 30, int watchSeconds = 30)
    {
        var host = new ControlServiceHost(apiKey, leaseSeconds, watchSeconds);
        host.Process.Start();
        host.Process.BeginOutputReadLine();
        host.Process.BeginErrorReadLine();

        try
        {
            host.BaseUrl = await host.Listening.Task.WaitAsync(TimeSpan.FromSeconds(30));
            host.Client.BaseAddress = new Uri(host.BaseUrl + "/");
            return host;
        }
        catch (Exception e)
        {
            host.Dispose();
            throw new InvalidOperationException($"The stand-in control service did not start: {e.Message}{Environment.NewLine}{host.Output}", e);
        }
    }

    /// <summary>
    /// Queues a job through POST /stub/jobs and returns its uuid.
    /// </summary>
    public async Task<Guid> QueueJob(string jobType, string payloadJson)
    {
        var response = await Post<QueueJobResponse>("stub/jobs", new QueueWorkRequest(jobType, payloadJson));
        return response.JobUuid;
    }

    /// <summary>
    /// Queues a transient command through POST /stub/transient-commands and returns its uuid.
    /// </summary>
    public async Task<Guid> QueueTransientCommand(string jobType, string payloadJson)
    {
        var response = await Post<QueueTransientCommandResponse>("stub/transient-commands", new QueueWorkRequest(jobType, payloadJson));
        return response.CommandUuid;
    }

    public Task<StubWorkView> GetJob(Guid jobUuid) => Get<StubWorkView>($"stub/jobs/{jobUuid}");

    public Task<StubWorkView> GetCommand(Guid commandUuid) => Get<StubWorkView>($"stub/transient-commands/{commandUuid}");

    /// <summary>
    /// Polls the job until it is Completed or Failed; throws when it is not within timeout.
    /// </summary>
    public Task<StubWorkView> WaitForJob(Guid jobUuid, TimeSpan timeout) => WaitForEnd(() => GetJob(jobUuid), timeout);

    /// <summary>
    /// Polls the transient command until it is Completed or Failed; throws when it is not within
    /// timeout.
    /// </summary>
    public Task<StubWorkView> WaitForCommand(Guid commandUuid, TimeSpan timeout) => WaitForEnd(() => GetCommand(commandUuid), timeout);

    /// <summary>
    /// Downloads an attachment by the id the stand-in listed or returned.
    /// </summary>
    public Task<byte[]> DownloadAttachment(Guid id) => Client.GetByteArrayAsync($"stub/attachments/{id}");

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            Process.WaitForExit();
        }

        Process.Dispose();
        Client.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<StubWorkView> WaitForEnd(Func<Task<StubWorkView>> read, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            var work = await read();

            if (work.State is StubWorkState.Completed or StubWorkState.Failed)
            {
                return work;
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new InvalidOperationException($"{work.JobType} {work.Uuid} is still {work.State} after {timeout}.{Environment.NewLine}{Output}");
            }

            await Task.Delay(100);
        }
    }

    private async Task<T> Post<T>(string url, object body)
    {
        using var response = await Client.PostAsJsonAsync(url, body, JsonOptions);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }

    private async Task<T> Get<T>(string url) =>
        (await Client.GetFromJsonAsync<T>(url, JsonOptions))
        ?? throw new InvalidOperationException($"The stand-in answered {url} with an empty body.");

    private void OnLine(object sender, DataReceivedEventArgs e)
    {
        if (e.Data is null)
        {
            return;
        }

        lock (Lines)
        {
            Lines.Add(e.Data);
        }

        const string ListeningPrefix = "Now listening on: ";
        var at = e.Data.IndexOf(ListeningPrefix, StringComparison.Ordinal);

        if (at >= 0)
        {
            Listening.TrySetResult(e.Data[(at + ListeningPrefix.Length)..].Trim());
        }
    }
}
