/*
 * Wraps the agent HTTP API for the worker. The constructor validates configuration, then sets the
 * base address and an ApiKey authorization header on the HttpClient it is given, so those settings
 * apply to every request made through that instance. Each method posts to a path relative to that
 * base. The three lease calls return null on 204 No Content, and any other non-success status
 * throws. Calls scoped to one lease put its UUID in the path. Media and attachment uploads send
 * multipart forms instead of JSON.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evviren.Agent.Worker.Configuration;
using Evviren.Contracts.Agent.Jobs.Observations;
using Evviren.Contracts.Agent.Jobs.Leasing;
using Evviren.Contracts.Agent.Jobs.Attachments;
using Evviren.Contracts.Agent.Media;
using Evviren.Contracts.Agent.Work;
using Evviren.Contracts.Agent.TransientCommands;
using Microsoft.Extensions.Options;

namespace Evviren.Agent.Worker.Client;

public sealed class AgentApiClient
{
    /// <summary>
    /// Shared contract serializer options, used for every request body and for every response
    /// except the attachment upload response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = Evviren.Contracts.Json.ContractJsonSerializerOptions.Create();
    private readonly HttpClient HttpClient;
    private readonly AgentOptions Options;

    public AgentApiClient(HttpClient httpClient, IOptions<AgentOptions> options)
    {
        this.HttpClient = httpClient;
        this.Options = options.Value;

        // The checks run in this order: missing URL, then unparsable URL, then missing key. Each
        // throws InvalidOperationException, so a misconfigured worker fails when the client is
        // built rather than on its first request.
        if (string.IsNullOrWhiteSpace(this.Options.ApiBaseUrl))
        {
            throw new InvalidOperationException(
                "Agent configuration is invalid. Missing value: Agent:ApiBaseUrl. Check whether the worker was started with --config pointing to the instance appsettings.json.");
        }

        if (!Uri.TryCreate(this.Options.ApiBaseUrl, UriKind.Absolute, out var apiBaseUri))
        {
            throw new InvalidOperationException(
                $"Agent configuration is invalid. Agent:ApiBaseUrl has invalid value: '{this.Options.ApiBaseUrl}'.");
        }

        if (string.IsNullOrWhiteSpace(this.Options.ApiKey))
        {
            throw new InvalidOperationException("Agent configuration is invalid. Missing value: Agent:ApiKey.");
        }

        string baseAddress = apiBaseUri.ToString().TrimEnd('/') + "/";
        this.HttpClient.BaseAddress = new Uri(baseAddress);
        // The key is sent as the parameter of an "ApiKey" authorization scheme on every request
        // from this HttpClient.
        this.HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("ApiKey", this.Options.ApiKey);
    }

    public async Task<LeaseAgentWorkResponse?> Lease(CancellationToken ct)
    {
        HttpResponseMessage response = await this.PostAsJson("api/agent/work/lease", new LeaseAgentWorkRequest(), ct);
        // 204 means there is nothing to lease. It is checked before EnsureSuccessStatusCode so the
        // caller gets null instead of an exception.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LeaseAgentWorkResponse>(JsonOptions, ct);
    }

    public async Task<LeaseJobResponse?> LeaseJob(CancellationToken ct)
    {
        HttpResponseMessage response = await this.PostAsJson("api/agent/jobs/lease", new LeaseJobRequest(), ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LeaseJobResponse>(JsonOptions, ct);
    }

    public async Task<RenewJobLeaseResponse> Renew(Guid leaseUuid, RenewJobLeaseRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await this.PostAsJson($"api/agent/leases/{leaseUuid}/renew", request, ct);
        response.EnsureSuccessStatusCode();
        // Unlike the lease calls, a null deserialized body here is treated as an error, not as "no
        // result".
        return await response.Content.ReadFromJsonAsync<RenewJobLeaseResponse>(JsonOptions, ct)
               ?? throw new InvalidOperationException("Empty job lease renewal response.");
    }

    public async Task Complete(Guid leaseUuid, CompleteJobLeaseRequest request, CancellationToken ct)
    {
        // Only the status is checked. Any response body is ignored.
        HttpResponseMessage response = await this.PostAsJson($"api/agent/leases/{leaseUuid}/complete", request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task Fail(Guid leaseUuid, FailJobLeaseRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await this.PostAsJson($"api/agent/leases/{leaseUuid}/fail", request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task ReportObservations(Guid leaseUuid, ReportProcessObservationRequest request, CancellationToken ct)
    {
        HttpResponseMessage response = await this.PostAsJson($"api/agent/leases/{leaseUuid}/observations", request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task<LeaseTransientCommandResponse?> LeaseTransientCommand(CancellationToken ct)
    {
        HttpResponseMessage response = await this.PostAsJson("api/agent/transient/commands/lease", new LeaseTransientCommandRequest(), ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LeaseTransientCommandResponse>(JsonOptions, ct);
    }

    public async Task CompleteTransientCommand(Guid commandUuid, CompleteTransientCommandRequest request, CancellationToken ct)
    {
        var response = await this.PostAsJson($"api/agent/transient/commands/{commandUuid}/complete", request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task FailTransientCommand(Guid commandUuid, FailTransientCommandRequest request, CancellationToken ct)
    {
        var response = await this.PostAsJson($"api/agent/transient/commands/{commandUuid}/fail", request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task<LookupAgentMediaBySha256Response> LookupMediaBySha256(IReadOnlyList<string> hashes, CancellationToken ct)
    {
        // The hash list is forwarded unchanged in one request. The response is required to be
        // non-null, as with renewal.
        HttpResponseMessage response = await this.PostAsJson("api/agent/media/sha256/lookup", new LookupAgentMediaBySha256Request(hashes), ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LookupAgentMediaBySha256Response>(JsonOptions, ct)
               ?? throw new InvalidOperationException("Empty agent media lookup response.");
    }

    public async Task<UploadAgentMediaResponse> UploadMedia(
        string sha256,
        string? fileName,
        string? contentType,
        long? sizeBytes,
        string? metadataJson,
        Stream content,
        CancellationToken ct)
    {
        // Disposing the form at the end of the method also disposes the parts added to it,
        // including the StreamContent that wraps the caller's stream.
        using var form = new MultipartFormDataContent();
        var fileContent = new StreamContent(content);
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            // MediaTypeHeaderValue.Parse throws FormatException if contentType is not a valid
            // media type, before any request is sent.
            fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }

        // The part names are the field names the server reads. Sha256 is always sent. The optional
        // fields are omitted entirely when blank or absent, rather than sent empty.
        form.Add(new StringContent(sha256), "Sha256");
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            form.Add(new StringContent(fileName), "FileName");
        }

        if (!string.IsNullOrWhiteSpace(contentType))
        {
            form.Add(new StringContent(contentType), "ContentType");
        }

        if (sizeBytes.HasValue)
        {
            // Invariant culture keeps the number free of locale-specific formatting, so 1048576 is
            // always sent as "1048576".
            form.Add(new StringContent(sizeBytes.Value.ToString(CultureInfo.InvariantCulture)), "SizeBytes");
        }

        if (!string.IsNullOrWhiteSpace(metadataJson))
        {
            form.Add(new StringContent(metadataJson), "MetadataJson");
        }

        // A blank fileName still needs a file name on the file part, so "media.bin" is used as the
        // fallback.
        form.Add(fileContent, "File", string.IsNullOrWhiteSpace(fileName) ? "media.bin" : fileName);

        // This posts the multipart form directly instead of going through PostAsJson.
        HttpResponseMessage response = await this.HttpClient.PostAsync("api/agent/media", form, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<UploadAgentMediaResponse>(JsonOptions, ct)
               ?? throw new InvalidOperationException("Empty agent media upload response.");
    }

    public async Task<UploadJobAttachmentResponse> UploadAttachment(
        Guid leaseUuid,
        string leaseToken,
        string fileName,
        string contentType,
        Stream content,
        CancellationToken ct,
        string role = "Result")
    {
        using var form = new MultipartFormDataContent();
        var fileContent = new StreamContent(content);
        // Unlike UploadMedia, contentType is parsed unconditionally here. A null or invalid value
        // throws before the request is sent.
        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // The lease token goes in the form body alongside the lease UUID in the path. Role
        // defaults to "Result".
        form.Add(new StringContent(leaseToken), "LeaseToken");
        form.Add(new StringContent(role), "Role");
        form.Add(fileContent, "File", fileName);

        HttpResponseMessage response = await this.HttpClient.PostAsync($"api/agent/leases/{leaseUuid}/attachments", form, ct);
        response.EnsureSuccessStatusCode();
        // This read passes no shared contract options, so it uses the library's default web
        // settings.
        return await response.Content.ReadFromJsonAsync<UploadJobAttachmentResponse>(ct)
               ?? throw new InvalidOperationException("Empty attachment upload response.");
    }

    /// <summary>
    /// The response is returned without a status check, so each caller decides how to handle 204
    /// and errors.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsJson<T>(string url, T value, CancellationToken ct)
    {
        return await this.HttpClient.PostAsJsonAsync(url, value, JsonOptions, ct);
    }
}
