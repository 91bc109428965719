/*
 * Immutable records for support attachments: a local file's kind, display name, size and SHA-256
 * project to a declaration, upload slots with URL and expiry pair with local attachments, and
 * progress, finalize entries and the created result carry counts and identifiers.
 */
namespace Interchanger.Windows.Support;

internal sealed record SupportAttachmentDeclaration(
    string Kind,
    string DisplayName,
    int DeclaredBytes,
    string DeclaredSha256);

internal sealed record SupportLocalAttachment(
    string Path,
    string Kind,
    string DisplayName,
    int Bytes,
    string Sha256)
{
    internal ReadOnlyMemory<byte>? SnapshotBytes { get; init; }

    /// <summary>
    /// Built from this attachment's own fields, so declared size and hash always match the local
    /// values.
    /// </summary>
    internal SupportAttachmentDeclaration Declaration =>
        new(Kind, DisplayName, Bytes, Sha256);

    /// <summary>
    /// Integer division truncates and Math.Max floors at 1, so 500 bytes shows "1 KB" and 2,560
    /// bytes shows "2 KB".
    /// </summary>
    public string DisplayText =>
        $"{DisplayName} · {Kind} · {Math.Max(1, Bytes / 1024):N0} KB";

    public string SizeText => $"{Math.Max(1, Bytes / 1024):N0} KB";
}

internal sealed record SupportUploadProgress(
    string DisplayName,
    long Completed,
    long Total);

internal sealed record SupportUploadSlot(
    string AttachmentId,
    string DeclaredSha256,
    string Url,
    DateTimeOffset ExpiresAt);

internal sealed record SupportUploadMapping(
    SupportUploadSlot Slot,
    SupportLocalAttachment Attachment);

internal sealed record SupportFinalizeAttachment(
    string AttachmentId,
    int Bytes,
    string Sha256);

internal sealed record SupportCreated(
    string PublicId,
    string State,
    string Id);
