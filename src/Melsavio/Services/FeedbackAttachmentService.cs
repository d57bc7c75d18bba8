/*
 * One processed feedback image ready to send: its bytes and content type (JPEG by default),
 * original and uploaded sizes, pixel dimensions, and storage path.
 */
using System;

namespace Melsavio.Models;

public sealed class FeedbackAttachmentUpload
{
    public string FileName { get; set; } = string.Empty;

    public string ContentType { get; set; } = "image/jpeg";

    public byte[] Data { get; set; } = Array.Empty<byte>();

    public long UploadedBytes { get; set; }

    public long OriginalBytes { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public string StoragePath { get; set; } = string.Empty;
}
