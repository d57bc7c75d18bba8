/*
 * Submits feedback under an expected uid and username, cancellably. IsAvailable and
 * ConfigurationStatus describe readiness.
 */
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IFeedbackService
{
    bool IsAvailable { get; }
    string ConfigurationStatus { get; }

    Task<FeedbackSubmitResult> SubmitFeedbackAsync(FeedbackSubmission submission, string expectedUid, string expectedUsername, CancellationToken ct = default);
}
