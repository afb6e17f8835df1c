// Stand-in for the control service, for running the agent worker and the control plane client on
// one machine. It is not the control service: it keeps everything in memory, knows one API key
// (setting ApiKey) and serves the agent API and hub routes those clients call, plus /stub/* routes
// for the person running it to queue work and read back what came of it.
//   dotnet run --project stubs/ControlService -- --urls http://127.0.0.1:5080 --ApiKey dev-key --LeaseSeconds 10 --WatchSeconds 5

using Evviren.Contracts.Agent.Jobs.Attachments;
using Evviren.Contracts.Agent.Jobs.Leasing;
using Evviren.Contracts.Agent.Jobs.Observations;
using Evviren.Contracts.Agent.TransientCommands;
using Evviren.Contracts.Agent.Work;
using Evviren.Contracts.ControlPlane.Hubs;
using Evviren.Contracts.Json;
using Evviren.ControlService;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options => ContractJsonSerializerOptions.Configure(options.SerializerOptions));

var apiKey = builder.Configuration["ApiKey"] ?? "dev-key";
var leaseSeconds = builder.Configuration.GetValue("LeaseSeconds", 30);
var watchSeconds = builder.Configuration.GetValue("WatchSeconds", 30);
var store = new ControlServiceStore(TimeSpan.FromSeconds(leaseSeconds));

var app = builder.Build();
var log = app.Logger;

// Every route, the operator's included, needs "Authorization: ApiKey <key>".
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != $"ApiKey {apiKey}")
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next(context);
});

app.MapPost("api/agent/work/lease", () => Leased(store.Lease()));

app.MapPost("api/agent/leases/{leaseUuid:guid}/renew", (Guid leaseUuid, RenewJobLeaseRequest request) =>
    store.OnJobLease(leaseUuid, request.LeaseToken, job => Results.Ok(new RenewJobLeaseResponse(store.Renew(job)))));

app.MapPost("api/agent/leases/{leaseUuid:guid}/complete", (Guid leaseUuid, CompleteJobLeaseRequest request) =>
    store.OnJobLease(leaseUuid, request.LeaseToken, job => Ended(job, StubWorkState.Completed, request.ResultJson, null, null)));

app.MapPost("api/agent/leases/{leaseUuid:guid}/fail", (Guid leaseUuid, FailJobLeaseRequest request) =>
    store.OnJobLease(leaseUuid, request.LeaseToken, job => Ended(job, StubWorkState.Failed, null, request.ErrorCode, request.ErrorMessage)));

app.MapPost("api/agent/leases/{leaseUuid:guid}/observations", (Guid leaseUuid, ReportProcessObservationRequest request) =>
    store.OnJobLease(leaseUuid, request.LeaseToken, job =>
    {
        job.Observations.AddRange(request.Observations);
        return Results.Ok();
    }));

app.MapPost("api/agent/leases/{leaseUuid:guid}/attachments", async (Guid leaseUuid, HttpRequest http) =>
{
    var form = await http.ReadFormAsync();

    if (form.Files.GetFile("File") is not { } file)
    {
        return Results.BadRequest("Missing multipart field File.");
    }

    var content = await ReadAll(file);

    return store.OnJobLease(leaseUuid, form["LeaseToken"], job =>
    {
        var attachment = store.AddAttachment(job, form["Role"].ToString(), file.FileName, file.ContentType, content);
        return Results.Ok(new UploadJobAttachmentResponse(attachment.Id, Guid.NewGuid()));
    });
});

app.MapPost("api/agent/transient/commands/{commandUuid:guid}/complete", (Guid commandUuid, CompleteTransientCommandRequest request) =>
    store.OnCommandLease(commandUuid, request.CommandToken, command => Ended(command, StubWorkState.Completed, request.ResultJson, null, null)));

app.MapPost("api/agent/transient/commands/{commandUuid:guid}/fail", (Guid commandUuid, FailTransientCommandRequest request) =>
    store.OnCommandLease(commandUuid, request.CommandToken, command => Ended(command, StubWorkState.Failed, null, request.ErrorCode, request.ErrorMessage)));

app.MapPost("api/v1/hubs/{hubUuid:guid}/ready", (Guid hubUuid, PublishHubReadyRequest request) =>
{
    var notification = new HubReadyNotification(hubUuid, request.GenerationUuid, request.StartedAt);
    store.PublishHubReady(notification);
    log.LogInformation("Hub ready: {Notification}", notification);
    return Results.Ok(notification);
});

app.MapGet("api/v1/hubs/{hubUuid:guid}/ready/watch", async (Guid hubUuid, Guid? knownGenerationUuid, CancellationToken ct) =>
    await store.WatchHubReady(hubUuid, knownGenerationUuid, TimeSpan.FromSeconds(watchSeconds), ct) is { } notification
        ? Results.Ok(notification)
        : Results.NoContent());

app.MapPost("stub/jobs", (QueueWorkRequest request) =>
    Results.Ok(new QueueJobResponse(Queued(isJob: true, request))));

app.MapPost("stub/transient-commands", (QueueWorkRequest request) =>
    Results.Ok(new QueueTransientCommandResponse(Queued(isJob: false, request))));

app.MapGet("stub/jobs/{uuid:guid}", (Guid uuid) =>
    store.FindWork(isJob: true, uuid) is { } job ? Results.Ok(job) : Results.NotFound());

app.MapGet("stub/transient-commands/{uuid:guid}", (Guid uuid) =>
    store.FindWork(isJob: false, uuid) is { } command ? Results.Ok(command) : Results.NotFound());

app.MapGet("stub/attachments/{id:guid}", (Guid id) =>
    store.FindAttachment(id) is { } attachment
        ? Results.File(attachment.Content, attachment.ContentType, attachment.FileName)
        : Results.NotFound());

app.Run();

Guid Queued(bool isJob, QueueWorkRequest request)
{
    var uuid = store.Queue(isJob, request);
    log.LogInformation("Queued {Kind} {Uuid} {JobType}", isJob ? "job" : "transient command", uuid, request.JobType);
    return uuid;
}

IResult Leased(LeaseAgentWorkResponse? lease)
{
    if (lease is null)
    {
        return Results.NoContent();
    }

    log.LogInformation("Leased {Work}", (object?)lease.Job ?? lease.TransientCommand);
    return Results.Ok(lease);
}

IResult Ended(StubWorkItem item, StubWorkState state, string? resultJson, string? errorCode, string? errorMessage)
{
    item.State = state;
    item.ResultJson = resultJson;
    item.ErrorCode = errorCode;
    item.ErrorMessage = errorMessage;
    log.LogInformation("{State} {Uuid} {JobType}: {Result}", state, item.Uuid, item.JobType, resultJson ?? $"{errorCode} {errorMessage}");
    return Results.Ok();
}

static async Task<byte[]> ReadAll(IFormFile file)
{
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    return buffer.ToArray();
}
