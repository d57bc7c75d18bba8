/*
 * Plain data for submitting feedback. It covers a draft for each attached file with its path, name
 * and size label, and the submission's form text with app, catalog and page context. It also holds
 * the result: the returned feedback id and an attachment count.
 */
using System;
using System.Collections.Generic;

namespace Melsavio.Models;

public sealed class FeedbackAttachmentDraft
{
    public string Path { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long OriginalBytes { get; set; }

    /// <summary>
    /// Zero or negative sizes give an empty label. Under 1 MiB, whole kilobytes are shown by
    /// integer division with a 1 KB floor, so 300 bytes shows "1 KB" and 5000 shows "4 KB". Larger
    /// files show megabytes to one decimal, so 1572864 bytes shows "1.5 MB".
    /// </summary>
    public string SizeLabel => OriginalBytes > 0
        ? OriginalBytes < 1024 * 1024
            ? $"{Math.Max(1, OriginalBytes / 1024):N0} KB"
            : $"{OriginalBytes / 1024d / 1024d:0.0} MB"
        : string.Empty;
}

public sealed class FeedbackSubmission
{
    public string Page { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Severity { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string AppVersion { get; set; } = string.Empty;

    public string CatalogVersion { get; set; } = string.Empty;

    public string CurrentPage { get; set; } = string.Empty;

    public string CurrentAirline { get; set; } = string.Empty;

    public string CurrentRoute { get; set; } = string.Empty;

    public IReadOnlyList<FeedbackAttachmentDraft> Attachments { get; set; } = Array.Empty<FeedbackAttachmentDraft>();
}

public sealed class FeedbackSubmitResult
{
    public string FeedbackId { get; set; } = string.Empty;

    public int AttachmentCount { get; set; }
}
