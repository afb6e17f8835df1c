/*
 * Talks to the control-plane HTTP API for the single hub named in the options. It posts a ready
 * signal that carries a generation id and a start time, and it long-polls for ready notifications.
 * The constructor checks the options only when the client is enabled, then sets the base address
 * and ApiKey authorization on the injected HttpClient. When the client is disabled, both calls
 * throw, and a null watch result means the poll ended with no notification.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evviren.Contracts.ControlPlane.Hubs;
using Evviren.Contracts.Json;
using Microsoft.Extensions.Options;

namespace Evviren.ControlPlane.Client;

public sealed class ControlPlaneClient
{
    /// <summary>
    /// One shared set of contract serializer settings, used both to write request bodies and to
    /// read the notification.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = ContractJsonSerializerOptions.Create();
    private readonly HttpClient HttpClient;
    private readonly ControlPlaneOptions Options;

    public ControlPlaneClient(HttpClient httpClient, IOptions<ControlPlaneOptions> options)
    {
        HttpClient = httpClient;
        Options = options.Value;

        // A disabled client skips every check and leaves the HttpClient unconfigured, so
        // EnsureEnabled must guard each call.
        if (!Options.Enabled)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Options.ApiBaseUrl))
        {
            throw new InvalidOperationException(
                "Control Plane configuration is invalid. Missing value: ControlPlane:ApiBaseUrl.");
        }

        if (!Uri.TryCreate(Options.ApiBaseUrl, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException(
                $"Control Plane configuration is invalid. ControlPlane:ApiBaseUrl has invalid value: '{Options.ApiBaseUrl}'.");
        }

        if (string.IsNullOrWhiteSpace(Options.ApiKey))
        {
            throw new InvalidOperationException(
                "Control Plane configuration is invalid. Missing value: ControlPlane:ApiKey.");
        }

        if (Options.HubUuid == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Control Plane configuration is invalid. Missing value: ControlPlane:HubUuid.");
        }

        // Forces exactly one trailing slash, so relative paths such as "api/v1/..." append to the
        // base path instead of replacing its last segment.
        HttpClient.BaseAddress = new Uri(baseUri.ToString().TrimEnd('/') + "/");
        // Every request from this HttpClient sends the key under the "ApiKey" scheme.
        HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("ApiKey", Options.ApiKey);
    }

    public bool Enabled => Options.Enabled;

    public Guid HubUuid => Options.HubUuid;

    public async Task PublishHubReady(Guid generationUuid, DateTimeOffset startedAt, CancellationToken ct)
    {
        EnsureEnabled();

        using var response = await HttpClient.PostAsJsonAsync(
            $"api/v1/hubs/{Options.HubUuid}/ready",
            new PublishHubReadyRequest(generationUuid, startedAt),
            JsonOptions,
            ct);

        // A non-success status throws HttpRequestException, and the response is disposed on either
        // path.
        response.EnsureSuccessStatusCode();
    }

    public async Task<HubReadyNotification?> WatchHubReady(Guid? knownGenerationUuid, CancellationToken ct)
    {
        EnsureEnabled();

        var url = $"api/v1/hubs/{Options.HubUuid}/ready/watch";

        // The parameter is added only when a generation is known, and the "D" format writes the
        // usual hyphenated 36-character form.
        if (knownGenerationUuid is Guid generationUuid)
        {
            url += $"?knownGenerationUuid={generationUuid:D}";
        }

        // ResponseHeadersRead returns once the headers arrive, so a 204 is handled without reading
        // a body.
        using var response = await HttpClient.GetAsync(
            url,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        // Polling expiry is expected: the client must immediately open a new watch request.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        var notification = await response.Content.ReadFromJsonAsync<HubReadyNotification>(
            JsonOptions,
            ct);

        // Together, these checks turn a null body, a notification for another hub, or an empty
        // generation id into InvalidOperationException, so a returned notification is always for
        // this hub.
        if (notification is null)
        {
            throw new InvalidOperationException("Control Plane returned an empty Hub ready notification.");
        }

        if (notification.HubUuid != Options.HubUuid)
        {
            throw new InvalidOperationException("Control Plane returned a Hub ready notification for a different Hub.");
        }

        if (notification.GenerationUuid == Guid.Empty)
        {
            throw new InvalidOperationException("Control Plane returned an invalid Hub generation identifier.");
        }

        return notification;
    }

    private void EnsureEnabled()
    {
        if (!Options.Enabled)
        {
            throw new InvalidOperationException("Control Plane client is disabled.");
        }
    }
}
