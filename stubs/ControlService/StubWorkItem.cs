using Evviren.Contracts.Agent.Jobs.Observations;

namespace Evviren.ControlService;

/// <summary>
/// A queued job or transient command and its lease; changed only under the store's lock.
/// </summary>
internal sealed class StubWorkItem
{
    public required bool IsJob { get; init; }

    public required Guid Uuid { get; init; }

    public required string JobType { get; init; }

    public required string PayloadJson { get; init; }

    public StubWorkState State { get; set; } = StubWorkState.Queued;

    public Guid LeaseUuid { get; set; }

    public string LeaseToken { get; set; } = "";

    public DateTimeOffset? LeaseExpiresAt { get; set; }

    public int LeaseCount { get; set; }

    public int LeaseRenewCount { get; set; }

    public string? ResultJson { get; set; }

    public string? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    public List<ReportProcessObservationItem> Observations { get; } = [];

    public List<StubAttachment> Attachments { get; } = [];

    /// <summary>
    /// True when the item is queued, or leased and its lease ran out without renewal.
    /// </summary>
    public bool CanLease(DateTimeOffset now) =>
        State == StubWorkState.Queued || State == StubWorkState.Leased && LeaseExpiresAt < now;

    public StubWorkView ToView() => new(
        Uuid,
        JobType,
        PayloadJson,
        State,
        LeaseCount,
        LeaseRenewCount,
        LeaseExpiresAt,
        ResultJson,
        ErrorCode,
        ErrorMessage,
        Observations.ToList(),
        Attachments.Select(a => a.ToView()).ToList());
}
