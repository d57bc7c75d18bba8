using System;
using System.IO;

namespace Melsavio.Services;

/// <summary>
/// The server has not finished settling a flight: its reward is still pending verification
/// or repair. The flight stays saved; <see cref="Retryable"/> says whether retrying can help.
/// </summary>
public sealed class FlightSettlementPendingException : IOException
{
    public FlightSettlementPendingException(
        string? reasonCode,
        string? failureStage,
        Exception? repairProtocolException,
        Exception? innerException,
        bool retryable,
        string? repairAction)
        : base(Describe(retryable, repairAction), innerException)
    {
        ReasonCode = reasonCode?.Trim() ?? string.Empty;
        FailureStage = failureStage?.Trim() ?? string.Empty;
        RepairProtocolException = repairProtocolException;
        Retryable = retryable;
        RepairAction = repairAction?.Trim() ?? string.Empty;
    }

    /// <summary>Stable server or client reason the settlement is pending.</summary>
    public string ReasonCode { get; }

    /// <summary>Which settlement step did not complete.</summary>
    public string FailureStage { get; }

    public Exception? RepairProtocolException { get; }

    public bool Retryable { get; }

    /// <summary>The server's suggested next step (e.g. retry_server_evidence, support_required).</summary>
    public string RepairAction { get; }

    private static string Describe(bool retryable, string? repairAction) =>
        string.Equals(repairAction?.Trim(), "support_required", StringComparison.Ordinal)
            ? "Your flight result could not be verified. Your flight is saved; contact Melsavio Support."
            : retryable
                ? "Your flight result is still being verified. Your flight is saved and will sync shortly."
                : "Your flight result could not be verified. Your flight is saved.";
}
