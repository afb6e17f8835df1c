using Evviren.Contracts.Agent.Jobs.Observations;

namespace Evviren.ControlService;

/// <summary>
/// Where a queued job or transient command stands.
/// </summary>
public enum StubWorkState
{
    Queued = 1,
    Leased = 2,
    Completed = 3,
    Failed = 4
}

/// <summary>
/// Body of the operator routes that queue a job or a transient command.
/// </summary>
public sealed record QueueWorkRequest(string JobType, string PayloadJson);

/// <summary>
/// Answer of POST /stub/jobs.
/// </summary>
public sealed record QueueJobResponse(Guid JobUuid);

/// <summary>
/// Answer of POST /stub/transient-commands.
/// </summary>
public sealed record QueueTransientCommandResponse(Guid CommandUuid);

/// <summary>
/// One stored attachment as the operator routes list it; Id is the uuid to download it by.
/// </summary>
public sealed record StubAttachmentView(
    Guid Id,
    string Role,
    string FileName,
    string ContentType,
    long Size);

/// <summary>
/// A job or transient command with what the worker sent back for it.
/// </summary>
public sealed record StubWorkView(
    Guid Uuid,
    string JobType,
    string PayloadJson,
    StubWorkState State,
    int LeaseCount,
    int LeaseRenewCount,
    DateTimeOffset? LeaseExpiresAt,
    string? ResultJson,
    string? ErrorCode,
    string? ErrorMessage,
    IReadOnlyList<ReportProcessObservationItem> Observations,
    IReadOnlyList<StubAttachmentView> Attachments);
