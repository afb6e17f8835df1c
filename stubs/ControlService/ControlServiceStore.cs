using Evviren.Contracts.Agent.Jobs.Leasing;
using Evviren.Contracts.Agent.TransientCommands;
using Evviren.Contracts.Agent.Work;
using Evviren.Contracts.ControlPlane.Hubs;

namespace Evviren.ControlService;

/// <summary>
/// The stand-in's whole state in memory: queued work and its leases, attachments and each hub's
/// ready generation. One lock guards it all.
/// </summary>
internal sealed class ControlServiceStore
{
    private readonly object Gate = new();
    private readonly List<StubWorkItem> Work = [];
    private readonly Dictionary<Guid, StubAttachment> Attachments = [];
    private readonly Dictionary<Guid, HubReadyNotification> HubReady = [];
    private TaskCompletionSource HubPublished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TimeSpan LeaseLength;

    public ControlServiceStore(TimeSpan leaseLength)
    {
        LeaseLength = leaseLength;
    }

    /// <summary>
    /// Queues a job or transient command at the end of the line and returns its uuid.
    /// </summary>
    public Guid Queue(bool isJob, QueueWorkRequest request)
    {
        var item = new StubWorkItem
        {
            IsJob = isJob,
            Uuid = Guid.NewGuid(),
            JobType = request.JobType,
            PayloadJson = request.PayloadJson
        };

        lock (Gate)
        {
            Work.Add(item);
        }

        return item.Uuid;
    }

    /// <summary>
    /// Leases the oldest leasable job or transient command with a new lease uuid and token, or
    /// gives null when there is none.
    /// </summary>
    public LeaseAgentWorkResponse? Lease()
    {
        var now = DateTimeOffset.UtcNow;

        lock (Gate)
        {
            var item = Work.FirstOrDefault(w => w.CanLease(now));

            if (item is null)
            {
                return null;
            }

            item.State = StubWorkState.Leased;
            item.LeaseUuid = Guid.NewGuid();
            item.LeaseToken = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            item.LeaseExpiresAt = now + LeaseLength;
            item.LeaseCount++;

            return item.IsJob
                ? LeaseAgentWorkResponse.FromJob(new LeaseJobResponse(
                    item.Uuid, item.LeaseUuid, item.LeaseToken, item.JobType, item.PayloadJson, item.LeaseExpiresAt.Value))
                : LeaseAgentWorkResponse.FromTransientCommand(new LeaseTransientCommandResponse(
                    item.Uuid, item.LeaseToken, item.JobType, item.PayloadJson));
        }
    }

    /// <summary>
    /// Runs the action on the job whose current lease is leaseUuid: 404 when no job holds that
    /// lease, 409 when the token differs or the job is no longer leased.
    /// </summary>
    public IResult OnJobLease(Guid leaseUuid, string? leaseToken, Func<StubWorkItem, IResult> action)
    {
        lock (Gate)
        {
            var item = Work.FirstOrDefault(w => w.IsJob && w.LeaseUuid == leaseUuid);
            return OnLeased(item, $"lease {leaseUuid}", leaseToken, action);
        }
    }

    /// <summary>
    /// Runs the action on the leased transient command commandUuid, with the same answers as
    /// OnJobLease.
    /// </summary>
    public IResult OnCommandLease(Guid commandUuid, string? commandToken, Func<StubWorkItem, IResult> action)
    {
        lock (Gate)
        {
            var item = Work.FirstOrDefault(w => !w.IsJob && w.Uuid == commandUuid);
            return OnLeased(item, $"transient command {commandUuid}", commandToken, action);
        }
    }

    /// <summary>
    /// Renews the lease from now on; called under the lock from OnJobLease.
    /// </summary>
    public DateTimeOffset Renew(StubWorkItem item)
    {
        item.LeaseExpiresAt = DateTimeOffset.UtcNow + LeaseLength;
        item.LeaseRenewCount++;
        return item.LeaseExpiresAt.Value;
    }

    /// <summary>
    /// Keeps the bytes as an attachment of the job and returns it.
    /// </summary>
    public StubAttachment AddAttachment(StubWorkItem job, string role, string fileName, string contentType, byte[] content)
    {
        var attachment = new StubAttachment(Guid.NewGuid(), role, fileName, contentType, content);

        lock (Gate)
        {
            Attachments[attachment.Id] = attachment;
            job.Attachments.Add(attachment);
        }

        return attachment;
    }

    public StubAttachment? FindAttachment(Guid id)
    {
        lock (Gate)
        {
            return Attachments.GetValueOrDefault(id);
        }
    }

    public StubWorkView? FindWork(bool isJob, Guid uuid)
    {
        lock (Gate)
        {
            return Work.FirstOrDefault(w => w.IsJob == isJob && w.Uuid == uuid)?.ToView();
        }
    }

    /// <summary>
    /// Makes the notification the hub's current generation and wakes every waiting watch.
    /// </summary>
    public void PublishHubReady(HubReadyNotification notification)
    {
        lock (Gate)
        {
            HubReady[notification.HubUuid] = notification;
            HubPublished.SetResult();
            HubPublished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Gives the hub's current generation once it differs from the known one, waiting up to wait
    /// for a publish; null when the wait runs out.
    /// </summary>
    public async Task<HubReadyNotification?> WatchHubReady(Guid hubUuid, Guid? knownGenerationUuid, TimeSpan wait, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + wait;

        while (true)
        {
            Task published;

            lock (Gate)
            {
                if (HubReady.TryGetValue(hubUuid, out var current) && current.GenerationUuid != knownGenerationUuid)
                {
                    return current;
                }

                published = HubPublished.Task;
            }

            var remaining = deadline - DateTimeOffset.UtcNow;

            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }

            try
            {
                await published.WaitAsync(remaining, ct);
            }
            catch (TimeoutException)
            {
                return null;
            }
        }
    }

    private static IResult OnLeased(StubWorkItem? item, string what, string? token, Func<StubWorkItem, IResult> action)
    {
        if (item is null)
        {
            return Results.NotFound($"No {what} is known.");
        }

        if (item.State != StubWorkState.Leased || item.LeaseToken != token)
        {
            return Results.Conflict($"The token does not hold {what} (state {item.State}).");
        }

        return action(item);
    }
}
