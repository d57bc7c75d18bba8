/*
 * Properties are init-only, so each change of modal means a new instance. Hidden closes the modal,
 * Submitted gives the sent notice, and Open builds every other variant. Open maps null text
 * arguments to empty strings and a blank close label to "Dismiss", so bound text is never null.
 * The Has and Is flags are computed from the stored values, so a low-odds prompt is marked simply
 * by setting its pending airline.
 */
using System;
using System.Collections.Generic;
using Melsavio.Models;

namespace Melsavio.ViewModels;

/// <summary>
/// State of the single result/confirm modal shown after applying to an airline
/// (career page and "See all roles"): plain results, the submitted notice,
/// the cooldown prompt and the low-odds confirmation.
/// </summary>
public sealed class AirlineApplicationModalState
{
    /// <summary>
    /// A shared instance with all defaults: IsVisible is false and every label is empty except
    /// CloseLabel, which is "Dismiss".
    /// </summary>
    public static AirlineApplicationModalState Hidden { get; } = new();

    /// <summary>
    /// False only on Hidden or a default-constructed instance; both factories set it to true.
    /// </summary>
    public bool IsVisible { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string CloseLabel { get; init; } = "Dismiss";
    public bool FocusCloseButton { get; init; }
    public bool ShowSuccessBurst { get; init; }

    /// <summary>Dismissing the modal opens the inbox.</summary>
    public bool PrimaryChecksInbox { get; init; }

    public bool ShowEmploymentPill { get; init; }
    public string PrimaryLabel { get; init; } = string.Empty;
    /// <summary>
    /// Never null: it defaults to an empty array, and Open replaces a null argument with one.
    /// </summary>
    public IReadOnlyList<FtuxOddsRow> LowOddsRows { get; init; } = Array.Empty<FtuxOddsRow>();
    public bool Odds100WithNetworking { get; init; }
    public string LowOddsIntro { get; init; } = string.Empty;
    public bool ShowSkipCooldown { get; init; }
    public string SkipCooldownLabel { get; init; } = string.Empty;
    public string SkipCooldownSub { get; init; } = string.Empty;
    public bool PendingNetworkingConfirm { get; init; }

    /// <summary>Airline a cooldown skip (job networking) would apply to.</summary>
    public Airline? PendingNetworkingAirline { get; init; }

    /// <summary>Airline awaiting the pilot's confirmation despite very low odds.</summary>
    public Airline? PendingLowOddsAirline { get; init; }
    public bool PendingLowOddsUsesNetworking { get; init; }

    /// <summary>
    /// A whitespace-only message counts as no message.
    /// </summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    public bool HasLowOddsRows => LowOddsRows.Count > 0;
    /// <summary>
    /// Depends only on whether a low-odds airline is pending, not on LowOddsRows.
    /// </summary>
    public bool IsLowOddsConfirmation => PendingLowOddsAirline is not null;
    public bool HasSkipCooldownSub => !string.IsNullOrWhiteSpace(SkipCooldownSub);

    /// <summary>
    /// Every parameter after the message is optional, so each caller names only what its variant
    /// needs. The result is always visible.
    /// </summary>
    public static AirlineApplicationModalState Open(
        string resultTitle,
        string message,
        string closeLabel = "Dismiss",
        bool focusCloseButton = false,
        bool showSuccessBurst = false,
        bool checksInboxAfterDismiss = false,
        bool showEmploymentPillInResult = false,
        string primaryLabel = "",
        IReadOnlyList<FtuxOddsRow>? lowOddsRows = null,
        bool odds100WithNetworking = false,
        string lowOddsIntro = "",
        bool showSkipCooldown = false,
        string skipCooldownLabel = "",
        string skipCooldownSub = "",
        bool pendingNetworkingConfirm = false,
        Airline? pendingNetworkingAirline = null,
        Airline? pendingLowOddsAirline = null,
        bool pendingLowOddsUsesNetworking = false) => new()
        {
            IsVisible = true,
            Title = resultTitle ?? string.Empty,
            Message = message ?? string.Empty,
            CloseLabel = string.IsNullOrWhiteSpace(closeLabel) ? "Dismiss" : closeLabel,
            FocusCloseButton = focusCloseButton,
            ShowSuccessBurst = showSuccessBurst,
            PrimaryChecksInbox = checksInboxAfterDismiss,
            ShowEmploymentPill = showEmploymentPillInResult,
            PrimaryLabel = primaryLabel ?? string.Empty,
            LowOddsRows = lowOddsRows ?? Array.Empty<FtuxOddsRow>(),
            Odds100WithNetworking = odds100WithNetworking,
            LowOddsIntro = lowOddsIntro ?? string.Empty,
            ShowSkipCooldown = showSkipCooldown,
            SkipCooldownLabel = skipCooldownLabel ?? string.Empty,
            SkipCooldownSub = skipCooldownSub ?? string.Empty,
            PendingNetworkingConfirm = pendingNetworkingConfirm,
            PendingNetworkingAirline = pendingNetworkingAirline,
            PendingLowOddsAirline = pendingLowOddsAirline,
            PendingLowOddsUsesNetworking = pendingLowOddsUsesNetworking
        };

    /// <summary>The application went out; the airline answers by e-mail.</summary>
    public static AirlineApplicationModalState Submitted() => new()
    {
        IsVisible = true,
        Title = "Application submitted",
        Message = "The airline will reply in your Inbox.",
        CloseLabel = "Check inbox",
        FocusCloseButton = true,
        ShowSuccessBurst = true,
        PrimaryChecksInbox = true
    };
}
