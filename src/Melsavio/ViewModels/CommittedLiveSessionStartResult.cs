/*
 * Three outcomes for starting a session, with failures split by when they happened relative to the
 * lifecycle claim.
 */
namespace Melsavio.ViewModels
{
    internal enum CommittedLiveSessionStartResult
    {
        FailedBeforeLifecycleClaim = 0,
        FailedAfterLifecycleClaim = 1,
        Succeeded = 2,
    }
}
