/*
 * Immutable record holding the two Guid identifiers returned for an uploaded attachment.
 */
using System;

namespace Evviren.Contracts.Agent.Jobs.Attachments;

public sealed record UploadJobAttachmentResponse(
    Guid AttachmentUuid,
    Guid JobAttachmentUuid);
