/*
 * Drives an email-viewer overlay. ShowEmail loads one message into bindable properties, and
 * ShowMessage calls it after first applying catalog presentation to a stored InboxMessage.
 * Computed flags then decide which footer controls, expiry text and sender branding the view
 * shows. Job offers use a two-phase handshake: a command sets a pending flag and raises an event
 * with the offer id, and the host later calls the matching Confirm or Reset method. Networking
 * retries on rejection mail follow the same pattern, and because most flags are derived, setters
 * re-raise notifications for every property that reads them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia.Data.Converters;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Utils;

namespace Melsavio.ViewModels;

/// <summary>
/// Holds the state of one displayed email at a time; showing another email overwrites every field,
/// including pending flags and cutscene state.
/// </summary>
public class EmailViewerViewModel : ViewModelBase
{
    private string _subject = "";
    private string _senderName = "";
    private string _senderLogo = "";
    private string _content = "";
    private string _recipientUsername = string.Empty;
    private DateTime? _receivedDate;
    private EmailType _emailType = EmailType.Regular;
    private string? _offerId;
    private string? _offerActionStatus;
    private string? _airlineId;
    private DateTime? _offerExpiresUtc;
    private FlightCardInfo? _flightCard;
    private OfferCardInfo? _offerCard;
    private int _networkingCredits;
    private bool _showNetworkingConfirm;
    /// <summary>
    /// Set when Accept is diverted into the cutscene, so CompleteCutscene knows to continue into
    /// PerformAcceptOffer instead of just reopening the panel; Close, RejectOffer and ShowEmail
    /// clear it.
    /// </summary>
    private bool _acceptOfferAfterCutscene;
    /// <summary>
    /// Limits the cutscene to one play per shown email; a second Accept after a failed acceptance
    /// goes straight to PerformAcceptOffer.
    /// </summary>
    private bool _cutscenePlayedForCurrentEmail;
    private bool _isVisible;
    private bool _isCutsceneVisible;
    /// <summary>
    /// The pending flags cover the gap between raising an event to the host and the host confirming
    /// or resetting; while either offer flag is set, both offer commands report they cannot
    /// execute.
    /// </summary>
    private bool _isOfferAcceptancePending;
    private bool _isOfferRejectionPending;
    private bool _isNetworkingRetryPending;

    /// <summary>
    /// Wires the commands; the can-execute lambdas read derived flags, which is why the setters
    /// feeding them call RaiseCanExecuteChanged.
    /// </summary>
    public EmailViewerViewModel()
    {
        CloseCommand = new RelayCommand(Close);
        // Accept's guard also checks expiry, which Reject's guard omits.
        AcceptOfferCommand = new RelayCommand(AcceptOffer, () => EmailType == EmailType.JobOffer &&
                                                                 !IsOfferActioned && !IsOfferActionPending && !IsOfferExpired);
        RejectOfferCommand  = new RelayCommand(RejectOffer,
                                               () => EmailType == EmailType.JobOffer && !IsOfferActioned && !IsOfferActionPending);
        CompleteCutsceneCommand = new RelayCommand(CompleteCutscene);
        ViewRoutesCommand       = new RelayCommand(
            () =>
            {
                // Raises RoutesRequested with the airline id only when one is set.
                if (!string.IsNullOrEmpty(AirlineId))
                    RoutesRequested?.Invoke(this, AirlineId!);
            },
            () => ShowViewRoutes);
        UseNetworkingCommand     = new RelayCommand(UseNetworking);
        ConfirmNetworkingCommand = new RelayCommand(ConfirmNetworking);
        // Cancel only hides the confirm; credits and pending state are untouched.
        CancelNetworkingCommand  = new RelayCommand(() => ShowNetworkingConfirm = false);
    }

    public string Subject
    {
        get => _subject;
        set => SetProperty(ref _subject, value);
    }

    public string SenderName
    {
        get => _senderName;
        set
        {
            // SenderInitial is derived from the name, so it is re-raised only when SetProperty
            // reports a change.
            if (!SetProperty(ref _senderName, value))
                return;
            OnPropertyChanged(nameof(SenderInitial));
        }
    }

    public string SenderLogo
    {
        get => _senderLogo;
        set => SetProperty(ref _senderLogo, value);
    }

    public string Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    /// <summary>
    /// Uses the trimmed username, e.g. "  pilot7 " gives "Hello pilot7,"; null, empty or whitespace
    /// gives plain "Hello,". The backing field has no property setter, so ShowEmail raises this
    /// itself.
    /// </summary>
    public string RecipientGreeting =>
        string.IsNullOrWhiteSpace(_recipientUsername) ? "Hello," : $"Hello {_recipientUsername.Trim()},";

    public DateTime? ReceivedDate
    {
        get => _receivedDate;
        set => SetProperty(ref _receivedDate, value);
    }

    public EmailType EmailType
    {
        get => _emailType;
        set
        {
            // Unlike most setters here, notifications and can-execute updates fire even when the
            // value is unchanged, so setting this last in ShowEmail refreshes every type-dependent
            // flag after the other fields have changed.
            SetProperty(ref _emailType, value);
            ((RelayCommand)AcceptOfferCommand).RaiseCanExecuteChanged();
            ((RelayCommand)RejectOfferCommand).RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(IsJobOffer));
            OnPropertyChanged(nameof(IsRejection));
            OnPropertyChanged(nameof(ShowActionButtons));
            OnPropertyChanged(nameof(ShowCloseButton));
            OnPropertyChanged(nameof(ShowOfferActionStatus));
            OnPropertyChanged(nameof(ShowViewRoutes));
            OnPropertyChanged(nameof(IsOfferExpired));
            OnPropertyChanged(nameof(ShowOfferExpired));
            OnPropertyChanged(nameof(ShowExpiryLine));
            OnPropertyChanged(nameof(OfferExpiryLine));
            OnPropertyChanged(nameof(ShowNetworkingCta));
            OnPropertyChanged(nameof(ShowFooter));
            ((RelayCommand)ViewRoutesCommand).RaiseCanExecuteChanged();
        }
    }

    public bool IsJobOffer => EmailType == EmailType.JobOffer;

    public bool IsRejection => EmailType == EmailType.Rejection;

    public string? AirlineId
    {
        get => _airlineId;
        private set
        {
            // The routes and networking flags depend on the airline id, so they are refreshed only
            // when it actually changes.
            if (SetProperty(ref _airlineId, value))
            {
                OnPropertyChanged(nameof(ShowViewRoutes));
                OnPropertyChanged(nameof(ShowNetworkingCta));
                OnPropertyChanged(nameof(ShowFooter));
                ((RelayCommand)ViewRoutesCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// View Routes needs a job offer with a non-blank airline id.
    /// </summary>
    public bool ShowViewRoutes => IsJobOffer && !string.IsNullOrWhiteSpace(AirlineId);

    public int NetworkingCredits
    {
        get => _networkingCredits;
        private set
        {
            if (SetProperty(ref _networkingCredits, value))
            {
                OnPropertyChanged(nameof(NetworkingConfirmText));
                OnPropertyChanged(nameof(NetworkingCtaTooltip));
            }
        }
    }

    /// <summary>
    /// The networking call-to-action appears only on rejection mail that names an airline.
    /// </summary>
    public bool ShowNetworkingCta => IsRejection && !string.IsNullOrWhiteSpace(AirlineId);

    public string NetworkingCtaLabel => IsNetworkingRetryPending ? "Submitting…" : "Use networking ×1";

    public string NetworkingCtaTooltip =>
        NetworkingCredits > 0
            ? "Reapply with stronger odds and no rank penalty"
            : "You're out of networking credits — get more in the Store";

    public bool ShowNetworkingConfirm
    {
        get => _showNetworkingConfirm;
        private set => SetProperty(ref _showNetworkingConfirm, value);
    }

    public bool IsNetworkingRetryPending
    {
        get => _isNetworkingRetryPending;
        private set
        {
            if (!SetProperty(ref _isNetworkingRetryPending, value))
                return;
            OnPropertyChanged(nameof(NetworkingCtaLabel));
            OnPropertyChanged(nameof(NetworkingCtaTooltip));
            OnPropertyChanged(nameof(ShowFooter));
        }
    }

    /// <summary>
    /// Pluralises by count: with 1 credit it reads "1 of your 1 networking credit", with 3 it reads
    /// "3 networking credits".
    /// </summary>
    public string NetworkingConfirmText =>
        $"Spend 1 of your {NetworkingCredits} networking credit{(NetworkingCredits == 1 ? "" : "s")} to reapply to {SenderName} with stronger odds and no rank penalty? The decision lands in your inbox.";

    public event EventHandler<string>? NetworkingRetryRequested;

    public event EventHandler<string>? StoreRequested;

    /// <summary>
    /// First step of the networking retry. It ignores the click when there is no airline or a retry
    /// is already in flight.
    /// </summary>
    private void UseNetworking()
    {
        if (string.IsNullOrWhiteSpace(AirlineId) || IsNetworkingRetryPending)
            return;
        // Zero or negative credits raise StoreRequested with "networking" and close the panel
        // instead of showing a confirm.
        if (NetworkingCredits <= 0)
        {
            // No credits — send them to the Store instead of opening an empty confirm.
            StoreRequested?.Invoke(this, "networking");
            Close();
            return;
        }

        // Re-raised so the confirm text reflects the current sender name and credit count before
        // the dialog appears.
        OnPropertyChanged(nameof(NetworkingConfirmText));
        ShowNetworkingConfirm = true;
    }

    /// <summary>
    /// Hides the confirm first, then hands the retry to the host.
    /// </summary>
    private void ConfirmNetworking()
    {
        ShowNetworkingConfirm = false;
        if (string.IsNullOrWhiteSpace(AirlineId) || IsNetworkingRetryPending)
            return;
        // With no subscriber, the confirm is shown again and no pending state is set, so the CTA
        // label never switches to "Submitting…".
        if (NetworkingRetryRequested is null)
        {
            ShowNetworkingConfirm = true;
            return;
        }

        // Pending is set before raising the event, so a handler that finishes synchronously can
        // already call ConfirmNetworkingRetry, which returns early unless this flag is set.
        IsNetworkingRetryPending = true;
        NetworkingRetryRequested.Invoke(this, AirlineId!);
    }

    /// <summary>
    /// Host's success callback. It is ignored unless a retry is pending, spends one credit floored
    /// at zero (0 stays 0), clears pending and closes the panel, which also raises EmailClosed.
    /// </summary>
    public void ConfirmNetworkingRetry()
    {
        if (!IsNetworkingRetryPending)
            return;
        NetworkingCredits = Math.Max(0, NetworkingCredits - 1);
        IsNetworkingRetryPending = false;
        Close();
    }

    /// <summary>
    /// Host's failure callback. It clears pending and reopens both the panel and the confirm so the
    /// user can retry or cancel; unlike the success path it does not check the pending flag first.
    /// </summary>
    public void ResetNetworkingRetry()
    {
        IsNetworkingRetryPending = false;
        IsVisible = true;
        ShowNetworkingConfirm = true;
    }

    public FlightCardInfo? FlightCard
    {
        get => _flightCard;
        private set
        {
            if (SetProperty(ref _flightCard, value))
                OnPropertyChanged(nameof(HasFlightCard));
        }
    }

    public bool HasFlightCard => _flightCard is not null;

    public OfferCardInfo? OfferCard
    {
        get => _offerCard;
        private set
        {
            if (SetProperty(ref _offerCard, value))
                OnPropertyChanged(nameof(HasOfferCard));
        }
    }

    /// <summary>True when the offer card carries any of its tiles (drives its visibility).</summary>
    public bool HasOfferCard => _offerCard is not null &&
                                (_offerCard.HasBase || _offerCard.HasStars || _offerCard.HasPay);

    /// <summary>True for our own Melsavio system mail.</summary>
    public bool IsMelsavioSender =>
        (SenderName ?? "").StartsWith("Melsavio", StringComparison.OrdinalIgnoreCase);

    /// <summary>Internal ops desks ("Flight Safety", "Flight Training", "Chief Pilot") are posted
    /// from the simulated airline but sit outside the catalog, so they get their bare department
    /// name as a signature rather than the catalog's "X Flight Operations" line.</summary>
    private static readonly HashSet<string> OpsSenders =
        new(StringComparer.OrdinalIgnoreCase) { "Flight Safety", "Flight Training", "Chief Pilot" };

    /// <summary>
    /// Trimmed, case-insensitive match against the three desk names, so " flight safety " counts as
    /// an ops notice.
    /// </summary>
    public bool IsOpsNotice => OpsSenders.Contains((SenderName ?? "").Trim());

    /// <summary>
    /// Anything that is neither system mail nor an ops desk is an airline sender, which receives
    /// catalog logo or initial branding.
    /// </summary>
    public bool IsAirlineSender => !IsMelsavioSender && !IsOpsNotice;

    /// <summary>Sign-off line in the panel footer: "<Airline> Flight Operations",
    /// just the bare name under the internal ops desks.</summary>
    public string SignatureLine => IsOpsNotice
        ? SenderName ?? ""
        : $"{SenderName} Flight Operations";

    /// <summary>True only when the present header logo is an actual URL (catalog sender logo).</summary>
    public bool HasSenderLogo => IsAirlineSender && (SenderLogo ?? "").Contains("://");

    /// <summary>Header avatar fallback: sender's initial for a catalog airline whose logo
    /// didn't resolve; ours and the ops desks keep their site/service logo instead.</summary>
    public bool ShowSenderFallback => IsAirlineSender && !HasSenderLogo;

    /// <summary>
    /// Returns the first character of the trimmed name, upper-cased invariantly, e.g. " delta"
    /// gives "D"; a null or blank name gives "?".
    /// </summary>
    public string SenderInitial
    {
        get
        {
            if (string.IsNullOrWhiteSpace(SenderName))
                return "?";
            return SenderName.Trim().Substring(0, 1).ToUpperInvariant();
        }
    }

    public string? OfferId
    {
        get => _offerId;
        private set
        {
            // Notifies unconditionally, like EmailType, so the footer flags refresh even when
            // ShowEmail passes the same offer id again.
            SetProperty(ref _offerId, value);
            OnPropertyChanged(nameof(ShowActionButtons));
            OnPropertyChanged(nameof(ShowCloseButton));
            OnPropertyChanged(nameof(ShowOfferActionStatus));
            OnPropertyChanged(nameof(ShowFooter));
        }
    }

    public DateTime? OfferExpiresUtc
    {
        get => _offerExpiresUtc;
        private set
        {
            // The expiry-dependent flags and Accept's can-execute are refreshed only when the
            // deadline value changes; the passage of time is handled by RefreshTime.
            if (SetProperty(ref _offerExpiresUtc, value))
            {
                OnPropertyChanged(nameof(IsOfferExpired));
                OnPropertyChanged(nameof(ShowActionButtons));
                OnPropertyChanged(nameof(ShowOfferExpired));
                OnPropertyChanged(nameof(ShowExpiryLine));
                OnPropertyChanged(nameof(OfferExpiryLine));
                OnPropertyChanged(nameof(ShowCloseButton));
                OnPropertyChanged(nameof(ShowFooter));
                ((RelayCommand)AcceptOfferCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Any non-blank value counts as actioned and hides the action buttons, but only "accepted" and
    /// "rejected" produce status text.
    /// </summary>
    public string? OfferActionStatus
    {
        get => _offerActionStatus;
        private set
        {
            if (SetProperty(ref _offerActionStatus, value))
            {
                OnPropertyChanged(nameof(IsOfferActioned));
                OnPropertyChanged(nameof(ShowExpiryLine));
                OnPropertyChanged(nameof(ShowOfferExpired));
                OnPropertyChanged(nameof(OfferActionStatusText));
                OnPropertyChanged(nameof(ShowActionButtons));
                OnPropertyChanged(nameof(ShowCloseButton));
                OnPropertyChanged(nameof(ShowOfferActionStatus));
                OnPropertyChanged(nameof(ShowFooter));
                ((RelayCommand)AcceptOfferCommand).RaiseCanExecuteChanged();
                ((RelayCommand)RejectOfferCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Offers start unactioned when ShowEmail passes a null or blank status.
    /// </summary>
    public bool IsOfferActioned => !string.IsNullOrWhiteSpace(OfferActionStatus);
    public bool IsOfferAcceptancePending
    {
        get => _isOfferAcceptancePending;
        private set
        {
            if (SetProperty(ref _isOfferAcceptancePending, value))
            {
                OnPropertyChanged(nameof(IsOfferActionPending));
                OnPropertyChanged(nameof(OfferActionStatusText));
                OnPropertyChanged(nameof(ShowActionButtons));
                OnPropertyChanged(nameof(ShowOfferActionStatus));
                OnPropertyChanged(nameof(ShowCloseButton));
                OnPropertyChanged(nameof(ShowExpiryLine));
                OnPropertyChanged(nameof(ShowFooter));
                ((RelayCommand)AcceptOfferCommand).RaiseCanExecuteChanged();
                ((RelayCommand)RejectOfferCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsOfferRejectionPending
    {
        get => _isOfferRejectionPending;
        private set
        {
            if (SetProperty(ref _isOfferRejectionPending, value))
            {
                OnPropertyChanged(nameof(IsOfferActionPending));
                OnPropertyChanged(nameof(OfferActionStatusText));
                OnPropertyChanged(nameof(ShowActionButtons));
                OnPropertyChanged(nameof(ShowOfferActionStatus));
                OnPropertyChanged(nameof(ShowCloseButton));
                OnPropertyChanged(nameof(ShowExpiryLine));
                OnPropertyChanged(nameof(ShowFooter));
                ((RelayCommand)AcceptOfferCommand).RaiseCanExecuteChanged();
                ((RelayCommand)RejectOfferCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsOfferActionPending => IsOfferAcceptancePending || IsOfferRejectionPending;

    /// <summary>
    /// Pending states take precedence over the stored outcome; an unrecognised status gives an
    /// empty string.
    /// </summary>
    public string? OfferActionStatusText => IsOfferAcceptancePending ? "Completing hire…" :
                                             IsOfferRejectionPending ? "Declining offer…" :

                                             OfferActionStatus switch
                                             {
                                                 "accepted" => "Offer accepted",
                                                 "rejected" => "Offer rejected",
                                                 _ => string.Empty
                                             };

    /// <summary>
    /// Reads the live clock, so the result changes with time even though no field changes; bindings
    /// only see that change through RefreshTime or another notification. Reaching the deadline
    /// exactly already counts as expired.
    /// </summary>
    public bool IsOfferExpired => IsJobOffer &&
                                  OfferExpiresUtc.HasValue &&
                                  DateTime.UtcNow >= OfferExpiresUtc.Value;

    /// <summary>Re-raises the time-dependent offer-expiry state so it updates on its own,
    /// even with the overlay open.</summary>
    public void RefreshTime()
    {
        // The same set of properties is re-raised here as when OfferExpiresUtc changes, since all
        // of them read the clock directly or indirectly.
        OnPropertyChanged(nameof(IsOfferExpired));
        OnPropertyChanged(nameof(ShowActionButtons));
        OnPropertyChanged(nameof(ShowOfferExpired));
        OnPropertyChanged(nameof(ShowExpiryLine));
        OnPropertyChanged(nameof(OfferExpiryLine));
        OnPropertyChanged(nameof(ShowCloseButton));
        OnPropertyChanged(nameof(ShowFooter));
        ((RelayCommand)AcceptOfferCommand).RaiseCanExecuteChanged();
    }

    public string OfferAcceptanceNotice =>
        "You can accept with flights left on your roster. Accepting clears your roster and ends any flight in progress without rewards. Completed flights and earned rewards stay. Your next roster is free.";

    public string OfferAcceptanceError
    {
        get => _offerAcceptanceError;
        private set
        {
            // HasOfferAcceptanceError is derived from this value, so it is re-raised only when the
            // message changes.
            if (SetProperty(ref _offerAcceptanceError, value))
                OnPropertyChanged(nameof(HasOfferAcceptanceError));
        }
    }

    private string _offerAcceptanceError = string.Empty;

    public bool HasOfferAcceptanceError => !string.IsNullOrWhiteSpace(OfferAcceptanceError);

    /// <summary>
    /// Accept/Reject appear only for an unexpired, unactioned, non-pending job offer that has an
    /// id; AcceptOffer and PerformAcceptOffer both re-check this as a guard.
    /// </summary>
    public bool ShowActionButtons => EmailType == EmailType.JobOffer &&
                                     !string.IsNullOrEmpty(OfferId) &&
                                     !IsOfferActioned &&
                                     !IsOfferActionPending &&
                                     !IsOfferExpired;

    /// <summary>
    /// An expired offer shows its expired state only until it is actioned or an action is pending.
    /// </summary>
    public bool ShowOfferExpired => EmailType == EmailType.JobOffer &&
                                    !IsOfferActioned &&
                                    !IsOfferActionPending &&
                                    IsOfferExpired;

    public bool ShowOfferActionStatus => EmailType == EmailType.JobOffer &&
                                        (IsOfferActioned || IsOfferActionPending);

    /// <summary>
    /// Action buttons, expired state and action status are mutually exclusive by their conditions,
    /// so exactly one of them or Close occupies the footer slot.
    /// </summary>
    public bool ShowCloseButton => !ShowActionButtons && !ShowOfferExpired && !ShowOfferActionStatus;

    /// <summary>
    /// The expiry line is hidden as soon as the offer is actioned or an action is pending.
    /// </summary>
    public bool ShowExpiryLine => IsJobOffer && OfferExpiresUtc.HasValue && !IsOfferActioned &&
                                  !IsOfferActionPending;

    /// <summary>
    /// Rounds remaining days up: 1.2 days gives "2 days" and exactly 24 hours gives "1 day". Under
    /// 24 hours it says the offer closes today, and at or past the deadline it says the offer has
    /// expired.
    /// </summary>
    public string OfferExpiryLine
    {
        get
        {
            if (!OfferExpiresUtc.HasValue)
                return string.Empty;

            var remaining = OfferExpiresUtc.Value - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
                return "This offer has expired.";
            if (remaining.TotalHours < 24)
                return "This offer closes today. Accept it before it expires.";

            var wholeDays = (int)Math.Ceiling(remaining.TotalDays);
            return $"This offer expires in {wholeDays} day{(wholeDays == 1 ? "" : "s")}. Accept it before it expires.";
        }
    }

    /// <summary>The footer row (View Routes + Accept/Reject/Close) collapses only for pure read-only mail.</summary>
    public bool ShowFooter => ShowViewRoutes || ShowActionButtons || ShowOfferExpired ||
                              ShowOfferActionStatus || ShowNetworkingCta;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (SetProperty(ref _isVisible, value))
                OnPropertyChanged(nameof(IsOverlayVisible));
        }
    }

    public bool IsCutsceneVisible
    {
        get => _isCutsceneVisible;
        private set
        {
            if (SetProperty(ref _isCutsceneVisible, value))
                OnPropertyChanged(nameof(IsOverlayVisible));
        }
    }

    /// <summary>
    /// The overlay stays up while either the panel or the cutscene is showing; AcceptOffer and
    /// CompleteCutscene swap one for the other.
    /// </summary>
    public bool IsOverlayVisible => IsVisible || IsCutsceneVisible;

    public ICommand CloseCommand { get; }

    public ICommand AcceptOfferCommand { get; }
    public ICommand RejectOfferCommand { get; }
    public ICommand CompleteCutsceneCommand { get; }
    public ICommand ViewRoutesCommand { get; }
    public ICommand UseNetworkingCommand { get; }
    public ICommand ConfirmNetworkingCommand { get; }
    public ICommand CancelNetworkingCommand { get; }

    public event EventHandler? EmailClosed;
    public event EventHandler<string>? OfferActioned;
    public event EventHandler<string>? OfferAccepted;
    public event EventHandler<string>? OfferRejected;
    /// <summary>Raised when the user asks to see the issuing airline's fleet and routes,
    /// so the host app can open the Routes browser for that airline.</summary>
    public event EventHandler<string>? RoutesRequested;

    /// <summary>Host height less the panel margins (<c>height - 48</c>), clamped to a usable
    /// minimum so the panel never renders in a degenerate state.</summary>
    public static readonly IValueConverter HeightMinusMargin =
        new FuncValueConverter<double, double>(h => Math.Max(160, h - 48));

    /// <summary>One-stop helper: applies the airline-catalog presentation to a stored
    /// message and shows it.</summary>
    internal void ShowMessage(InboxMessage message, IAirlineService airlines,
                              IAirlineLogoService logos, Models.User? user)
    {
        // Runs first so the display subject, sender, logo and content read below reflect the
        // catalog presentation.
        message.ApplyAirlinePresentation(AirlineMessagePresentation.Catalog(airlines), logos);

        // Credits come from the user's employment connections, or 0 without a user; the username
        // is trimmed, and a blank or missing one becomes "Pilot".
        ShowEmail(
            message.DisplaySubject,
            message.DisplayFrom,
            message.SenderLogo,
            message.DisplayContent,
            message.ReceivedUtc,
            message.EmailType,
            message.OfferId,
            message.OfferActionStatus,
            message.AirlineId,
            message.FlightCard,
            message.OfferCard,
            message.OfferExpiresUtc,
            user?.EmploymentConnections ?? 0,
            string.IsNullOrWhiteSpace(user?.Username) ? "Pilot" : user.Username.Trim());
    }

    /// <summary>
    /// Resets the viewer for a new message. It clears any earlier acceptance error, pending flags,
    /// networking confirm and cutscene state, sets the content and shows the panel.
    /// </summary>
    public void ShowEmail(
        string subject,
        string senderName,
        string senderLogo,
        string content,
        DateTime? receivedDate,
        EmailType emailType = EmailType.Regular,
        string? offerId = null,
        string? offerActionStatus = null,
        string? airlineId = null,
        FlightCardInfo? flightCard = null,
        OfferCardInfo? offerCard = null,
        DateTime? offerExpiresUtc = null,
        int networkingCredits = 0,
        string? recipientUsername = null)
    {
        OfferAcceptanceError = string.Empty;
        Subject = subject;
        SenderName = senderName;
        SenderLogo = senderLogo;
        Content = content;
        ReceivedDate = receivedDate;
        OfferId = offerId;
        OfferActionStatus = offerActionStatus;
        AirlineId = airlineId;
        OfferExpiresUtc = offerExpiresUtc;
        FlightCard = flightCard;
        OfferCard = offerCard;
        NetworkingCredits = networkingCredits;
        // The backing field is written directly because RecipientGreeting has no setter, hence the
        // explicit notification on the next line.
        _recipientUsername = recipientUsername ?? string.Empty;
        OnPropertyChanged(nameof(RecipientGreeting));
        // Clearing these makes a late Confirm callback for the previous email return early,
        // because each Confirm method first checks its pending flag.
        IsOfferAcceptancePending = false;
        IsOfferRejectionPending = false;
        IsNetworkingRetryPending = false;
        ShowNetworkingConfirm = false;
        // Set last so ShowActionButtons is correct on the first render.
        EmailType = emailType;
        // The sender-branding flags are computed from SenderName and SenderLogo with no
        // notifications of their own, so they are raised here once both are set.
        OnPropertyChanged(nameof(IsMelsavioSender));
        OnPropertyChanged(nameof(IsOpsNotice));
        OnPropertyChanged(nameof(IsAirlineSender));
        OnPropertyChanged(nameof(SignatureLine));
        OnPropertyChanged(nameof(HasSenderLogo));
        OnPropertyChanged(nameof(ShowSenderFallback));
        _acceptOfferAfterCutscene = false;
        _cutscenePlayedForCurrentEmail = false;
        IsCutsceneVisible = false;
        IsVisible = true;
    }

    /// <summary>
    /// True only for a job offer whose trimmed sender equals one fixed airline name, ignoring case,
    /// and whose subject mentions "accepted" or "offer".
    /// </summary>
    private static bool ShouldPlayAirKoryoCutscene(string senderName, string subject, EmailType emailType)
    {
        if (emailType != EmailType.JobOffer)
            return false;

        var sender = senderName?.Trim() ?? string.Empty;
        var subjectText = subject?.Trim() ?? string.Empty;
        return sender.Equals("Air Koryo", StringComparison.OrdinalIgnoreCase) &&
               (subjectText.Contains("accepted", StringComparison.OrdinalIgnoreCase) ||
                subjectText.Contains("offer", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ignored unless the cutscene is showing. If Accept triggered it, it continues into
    /// PerformAcceptOffer; otherwise it just brings the panel back.
    /// </summary>
    private void CompleteCutscene()
    {
        if (!IsCutsceneVisible)
            return;

        IsCutsceneVisible = false;

        if (_acceptOfferAfterCutscene)
        {
            _acceptOfferAfterCutscene = false;
            PerformAcceptOffer();
            return;
        }

        IsVisible = true;
    }

    /// <summary>
    /// Drops any queued post-cutscene accept and hides the cutscene, confirm and panel before
    /// notifying listeners through EmailClosed.
    /// </summary>
    private void Close()
    {
        _acceptOfferAfterCutscene = false;
        IsCutsceneVisible = false;
        ShowNetworkingConfirm = false;
        IsVisible = false;
        EmailClosed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Diverts the first Accept on a qualifying email into the cutscene: the panel hides, and
    /// acceptance resumes from CompleteCutscene.
    /// </summary>
    private void AcceptOffer()
    {
        if (!ShowActionButtons)
            return;

        if (ShouldPlayAirKoryoCutscene(SenderName, Subject, EmailType) &&
            !string.IsNullOrEmpty(OfferId) &&
            !_cutscenePlayedForCurrentEmail)
        {
            _cutscenePlayedForCurrentEmail = true;
            _acceptOfferAfterCutscene = true;
            IsVisible = false;
            IsCutsceneVisible = true;
            return;
        }

        PerformAcceptOffer();
    }

    /// <summary>
    /// Re-checks ShowActionButtons because time may pass during the cutscene; if the offer expired
    /// in the meantime, the panel reopens and RefreshTime shows the expired state instead of
    /// accepting.
    /// </summary>
    private void PerformAcceptOffer()
    {
        if (!ShowActionButtons)
        {
            IsVisible = true;
            RefreshTime();
            return;
        }

        OfferAcceptanceError = string.Empty;

        // Pending is set before the event, so a handler can call ConfirmOfferAccepted or
        // ResetOfferAcceptance synchronously.
        IsOfferAcceptancePending = true;
        try
        {
            // With no subscriber, the acceptance is rolled back at once with no error text.
            if (OfferAccepted is null)
            {
                ResetOfferAcceptance();
                return;
            }
            OfferAccepted(this, OfferId!);
        }
        catch
        {
            // A throwing handler has its pending state rolled back and the panel reopened, then
            // the exception is rethrown to the caller.
            ResetOfferAcceptance();
            throw;
        }
        // The panel is shown again after the handler returns, since the cutscene path hid it.
        IsVisible = true;
    }

    /// <summary>
    /// Host's success callback. It is ignored unless acceptance is pending, then records "accepted"
    /// and raises OfferActioned.
    /// </summary>
    public void ConfirmOfferAccepted()
    {
        if (!IsOfferAcceptancePending)
            return;

        IsOfferAcceptancePending = false;
        OfferActionStatus = "accepted";
        OfferActioned?.Invoke(this, "accepted");
    }

    /// <summary>
    /// Failure path. It stores the reason (null becomes empty, which hides the error) and clears
    /// pending. It undoes an "accepted" status in any casing, leaves "rejected" alone and reopens
    /// the panel.
    /// </summary>
    public void ResetOfferAcceptance(string? reason = null)
    {
        OfferAcceptanceError = reason ?? string.Empty;
        IsOfferAcceptancePending = false;
        if (string.Equals(OfferActionStatus, "accepted", StringComparison.OrdinalIgnoreCase))
            OfferActionStatus = null;
        IsVisible = true;
    }

    /// <summary>
    /// Rejections never play the cutscene, but this still clears any queued post-cutscene accept.
    /// Without a subscriber nothing else happens and the buttons stay available.
    /// </summary>
    private void RejectOffer()
    {
        if (IsOfferActioned || IsOfferActionPending || string.IsNullOrEmpty(OfferId))
            return;

        _acceptOfferAfterCutscene = false;

        if (OfferRejected is not null)
        {
            IsOfferRejectionPending = true;
            OfferRejected(this, OfferId!);
        }
    }

    /// <summary>
    /// Host's success callback. It is ignored unless rejection is pending, then records "rejected"
    /// and raises OfferActioned.
    /// </summary>
    public void ConfirmOfferRejected()
    {
        if (!IsOfferRejectionPending)
            return;

        IsOfferRejectionPending = false;
        OfferActionStatus = "rejected";
        OfferActioned?.Invoke(this, "rejected");
    }

    /// <summary>
    /// Host's failure callback. It clears pending, undoes a "rejected" status in any casing and
    /// reopens the panel, without setting an error message.
    /// </summary>
    public void ResetOfferRejection()
    {
        IsOfferRejectionPending = false;
        if (string.Equals(OfferActionStatus, "rejected", StringComparison.OrdinalIgnoreCase))
            OfferActionStatus = null;
        IsVisible = true;
    }
}
