namespace Evviren.ControlService;

/// <summary>
/// Bytes uploaded as a job attachment, kept in memory.
/// </summary>
internal sealed record StubAttachment(
    Guid Id,
    string Role,
    string FileName,
    string ContentType,
    byte[] Content)
{
    public StubAttachmentView ToView() => new(Id, Role, FileName, ContentType, Content.LongLength);
}
