/*
 * Reports Discord feedback as never available and never submits anything: every submission attempt
 * throws, carrying a status message that only reflects whether the configured Discord URL is
 * non-blank.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public sealed class DiscordFeedbackService : IFeedbackService
{
    /// <summary>
    /// Loaded once when the service is constructed, so later configuration changes do not alter the
    /// status text.
    /// </summary>
    private readonly AuthConfig _config = AuthConfig.Load();

    public bool IsAvailable => false;

    public string ConfigurationStatus =>
        !string.IsNullOrWhiteSpace(_config.DiscordFeedbackUrl)
            ? "Feedback opens in Discord."
            : "Discord feedback URL is missing.";

    public Task<FeedbackSubmitResult> SubmitFeedbackAsync(
        FeedbackSubmission submission,
        string expectedUid,
        string expectedUsername,
        CancellationToken ct = default)
    {
        throw new InvalidOperationException(ConfigurationStatus);
    }
}
