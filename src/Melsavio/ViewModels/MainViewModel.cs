/*
 * Coordinates the main window's overlays: the app-update banner and gate, swapping the root view
 * model, level-up, the career-notice modal, the settlement-repair banner and background recruiting
 * offers. Career authority state flows through ApplyPersistAndPrepareCareerNoticesAsync, which
 * applies it to the user, enriches offers, saves and sends inbox letters, and returns the notices
 * that may be shown. QueueCareerNotices then keeps a single pending notice, and
 * TryShowPendingCareerNotice shows it once no other overlay is open. Most async work captures the
 * signed-in user and session first and rechecks them after each await, so results for a departed
 * account are not applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Downloads the update in the background and, on success, publishes the new state on the UI
    /// thread. Any exception is swallowed, so a failed download leaves the banner hidden and the
    /// state unchanged.
    /// </summary>
    private async Task StageStartupAppUpdateAsync(bool requiredAtLaunch)
    {
        try
        {
            // A false result means nothing was staged, so no bound state changes.
            if (!await _appUpdateService.DownloadInBackgroundAsync()) return;
            // Bound properties are raised from the UI thread because this method continues on
            // whatever thread the download finished on.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                SyncAppUpdateState();
                OnPropertyChanged(nameof(UpdateReadyLabel));
                // When the update is required at launch the ready banner is not raised; only the
                // synced state and label change.
                if (!requiredAtLaunch) IsUpdateReadyBannerVisible = true;
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any failure, including cancellation through ct, yields false, so an unreachable policy never
    /// marks an update as required at launch.
    /// </summary>
    private async Task<bool> IsUpdateRequiredAtLaunchByPolicyAsync(CancellationToken ct)
    {
        try
        {
            var policy = await _appUpdateService.GetPolicyAsync(ct);
            // Null when nothing is staged; the policy check receives that null as it is.
            var pendingVersion = _appUpdateService.PendingUpdate?.Version;
            return RequiredAppUpdatePolicy.IsRequiredAtLaunch(
                policy,
                _appUpdateService.CurrentVersion,
                pendingVersion);
        }
        catch
        {
            return false;
        }
    }
    public bool IsUpdateGateVisible
    {
        get => _isUpdateGateVisible;
        private set
        {
            // IsLoggedOutAppUpdateVisible reads this flag, so its binding is refreshed only when
            // the value actually changes.
            if (SetProperty(ref _isUpdateGateVisible, value)) OnPropertyChanged(nameof(IsLoggedOutAppUpdateVisible));
        }
    }
    public bool IsUpdateReadyBannerVisible
    {
        get => _isUpdateReadyBannerVisible;
        private set
        {
            // Both derived visibility properties read this flag, so both are re-raised together.
            if (SetProperty(ref _isUpdateReadyBannerVisible, value))
            {
                OnPropertyChanged(nameof(IsLoggedOutAppUpdateVisible));
                OnPropertyChanged(nameof(IsAppUpdateReadyBannerPresented));
            }
        }
    }
    /// <summary>
    /// The ready banner is presented only to a signed-out user, even when the flag is set.
    /// </summary>
    public bool IsAppUpdateReadyBannerPresented => IsUpdateReadyBannerVisible && !IsAuthenticated;
    /// <summary>
    /// The logged-out update prompt yields to the ready banner and to the gate, so at most one of
    /// these update surfaces is shown at a time.
    /// </summary>
    public bool IsLoggedOutAppUpdateVisible => IsNotAuthenticated && HasAvailableAppUpdates && !IsUpdateReadyBannerVisible && !IsUpdateGateVisible;
    public string UpdateReadyLabel
    {
        get
        {
            // A staged update is preferred over the preview. Example: VersionLabel "2.4" with
            // SizeLabel "40 MB" gives "2.4 is ready · 40 MB. Restart takes a few seconds."; a
            // blank size drops the " · " part.
            var update = _appUpdateService.PendingUpdate ?? _appUpdatePreview;
            if (update is null) return "An update is ready.";
            var size = string.IsNullOrWhiteSpace(update.SizeLabel) ? "" : $" · {update.SizeLabel}";
            return $"{update.VersionLabel} is ready{size}. Restart takes a few seconds.";
        }
    }
    /// <summary>
    /// Created on first read and cached in the field, so bindings always receive the same command
    /// instance.
    /// </summary>
    public ICommand DismissUpdateBannerCommand => _dismissUpdateBannerCommand ??= new RelayCommand(() => IsUpdateReadyBannerVisible = false);

    public ViewModelBase CurrentViewModel
    {
        get => _currentViewModel;
        set
        {
            // The old root is captured before SetProperty overwrites the field, so it can still be
            // disposed afterwards.
            var previousViewModel = _currentViewModel;
            // SetProperty returns false for an equal value; in that case nothing is raised and
            // nothing is disposed.
            if (!SetProperty(ref _currentViewModel, value)) return;
            // ActiveEmailViewer is derived from the current root, so it must be re-raised on every
            // swap.
            OnPropertyChanged(nameof(ActiveEmailViewer));

            // The flight map view model outlives navigation; dispose only another retired root.
            if (!ReferenceEquals(previousViewModel, value) && !ReferenceEquals(previousViewModel, _flightMapViewModel) && previousViewModel is IDisposable disposable)
                disposable.Dispose();
        }
    }

    /// <summary>The open email viewer of the inbox or the profile page. Null when no email is open.</summary>
    public EmailViewerViewModel? ActiveEmailViewer => CurrentViewModel switch
    {
        InboxViewModel inbox => inbox.EmailViewer,
        ProfileViewModel profile => profile.EmailViewer,
        _ => null
    };

    public bool IsLevelUpVisible
    {
        get => _isLevelUpVisible;
        set => SetProperty(ref _isLevelUpVisible, value);
    }

    public LevelUpInfo? LevelUp
    {
        get => _levelUp;
        set => SetProperty(ref _levelUp, value);
    }

    public ICommand DismissLevelUpCommand { get; }

    public bool IsCareerNoticeVisible
    {
        get => _isCareerNoticeVisible;
        private set => SetProperty(ref _isCareerNoticeVisible, value);
    }

    public bool IsCareerNoticeBusy
    {
        get => _isCareerNoticeBusy;
        private set => SetProperty(ref _isCareerNoticeBusy, value);
    }

    public string? CareerNoticeStatus
    {
        get => _careerNoticeStatus;
        private set => SetProperty(ref _careerNoticeStatus, value);
    }

    internal static CareerNoticePresentation CareerNoticePresentationFor(
        CareerAuthorityNotice? notice,
        string? alphaAirlineName = "")
    {
        // IsAlphaAcceptanceNotice is false for a null notice, so the null-forgiving access below
        // only runs on a real notice.
        if (IsAlphaAcceptanceNotice(notice))
        {
            // A blank delivered airline name falls back to the notice's trimmed AirlineId.
            var airlineName = string.IsNullOrWhiteSpace(alphaAirlineName)
                ? notice!.AirlineId.Trim()
                : alphaAirlineName.Trim();
            return new CareerNoticePresentation(
                "ALPHA TEST THANK YOU",
                "Alpha’s perk",
                $"We gave you the acceptance from {airlineName}. Your job offer is ready in your inbox.",
                $"{airlineName} job offer",
                "OFFER READY");
        }

        // Example: FlightCount 3, AwardedXp 250, AwardedMoneyCents 12345 gives the title "3 flight
        // rewards restored", the message with "them" and the value "+250 XP  ·  +123.45" formatted
        // as currency in the current culture.
        if (string.Equals(notice?.Kind, "flight_reward_restored", StringComparison.Ordinal))
        {
            // A missing, zero or negative count is treated as a single flight.
            var flightCount = Math.Max(1, notice?.FlightCount ?? 1);
            // Negative XP or money values are clamped to zero, and cents are divided by 100m to
            // get a currency amount.
            return new CareerNoticePresentation(
                "WE MADE THIS RIGHT",
                flightCount == 1 ? "Flight reward restored" : $"{flightCount:N0} flight rewards restored",
                $"Melsavio incorrectly marked {(flightCount == 1 ? "it" : "them")} at zero.",
                $"+{Math.Max(0, notice?.AwardedXp ?? 0):N0} XP  ·  +{Math.Max(0L, notice?.AwardedMoneyCents ?? 0L) / 100m:C2}",
                "RESTORED");
        }

        // Every other kind, including a null notice, is presented as a networking credit; a
        // missing or non-positive Quantity shows as 1.
        return new CareerNoticePresentation(
            "WE MADE THIS RIGHT",
            "Networking credit restored",
            "We returned the networking credit from the affected attempt.",
            $"+{Math.Max(1, notice?.Quantity ?? 1)} job networking credit",
            "RESTORED");
    }

    /// <summary>
    /// Recomputed on every read from the pending fields, so the five text properties stay stale in
    /// bindings until NotifyCareerNoticePresentationChanged is raised.
    /// </summary>
    private CareerNoticePresentation CurrentCareerNoticePresentation
        => CareerNoticePresentationFor(_pendingCareerNotice, _pendingCareerNoticeAirlineName);

    public string CareerNoticeEyebrow => CurrentCareerNoticePresentation.Eyebrow;

    public string CareerNoticeTitle => CurrentCareerNoticePresentation.Title;

    public string CareerNoticeMessage => CurrentCareerNoticePresentation.Message;

    public string CareerNoticeValue => CurrentCareerNoticePresentation.Value;

    public string CareerNoticeBadge => CurrentCareerNoticePresentation.Badge;

    public ICommand DeferCareerNoticeCommand { get; }

    public ICommand AcknowledgeCareerNoticeCommand { get; }

    /// <summary>
    /// Hidden while signed out even when a repair flight is pending.
    /// </summary>
    public bool IsSettlementRepairVisible => IsAuthenticated && _pendingSettlementRepair is not null;

    public bool IsSettlementRepairBusy
    {
        get => _isSettlementRepairBusy;
        private set
        {
            // The retry command's CanExecute depends on the busy flag, so it is re-evaluated
            // whenever the flag actually flips.
            if (!SetProperty(ref _isSettlementRepairBusy, value)) return;
            (RetrySettlementRepairCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Retry is offered only when the flight is marked retryable and its repair action is not
    /// "support_required".
    /// </summary>
    public bool CanRetrySettlementRepair =>
        _pendingSettlementRepair is not null &&
        _pendingSettlementRepair.AuthoritySettlementRetryable &&
        !string.Equals(_pendingSettlementRepair.AuthoritySettlementRepairAction, "support_required", StringComparison.Ordinal);

    public string SettlementRepairTitle
    {
        get
        {
            // Missing or corrupt local telemetry takes precedence over retryability in choosing
            // the title.
            var reasonCode = _pendingSettlementRepair?.AuthoritySettlementReasonCode;
            if (string.Equals(reasonCode, "local_telemetry_missing", StringComparison.Ordinal) ||
                string.Equals(reasonCode, "local_telemetry_corrupt", StringComparison.Ordinal))
            {
                return "Flight saved for repair";
            }

            return CanRetrySettlementRepair ? "Flight verification pending" : "Flight saved — support needed";
        }
    }

    public string SettlementRepairSummary => "Your result is saved. Nothing was marked zero.";

    public string? SettlementRepairStatus
    {
        get => _settlementRepairStatus;
        private set => SetProperty(ref _settlementRepairStatus, value);
    }

    public ICommand DismissSettlementRepairCommand { get; }

    public ICommand RetrySettlementRepairCommand { get; }

    /// <summary>
    /// Replaces the pending repair flight and its status, then raises every property derived from
    /// it. An explicit status wins; otherwise a non-retryable flight gets the support text, a
    /// "retry_server_evidence" action gets the rebuilding text, and anything else, including a null
    /// flight, clears the status.
    /// </summary>
    private void SetPendingSettlementRepair(Flight? flight, string status = "")
    {
        _pendingSettlementRepair = flight;
        SettlementRepairStatus = !string.IsNullOrWhiteSpace(status)
            ? status
            : flight is not null && !flight.AuthoritySettlementRetryable
                ? "Contact support with this flight. Your receipt is preserved."
                : string.Equals(flight?.AuthoritySettlementRepairAction, "retry_server_evidence", StringComparison.Ordinal)
                    ? "Melsavio is rebuilding the server record."
                    : string.Empty;
        OnPropertyChanged(nameof(IsSettlementRepairVisible));
        OnPropertyChanged(nameof(CanRetrySettlementRepair));
        OnPropertyChanged(nameof(SettlementRepairTitle));
        OnPropertyChanged(nameof(SettlementRepairSummary));
        (RetrySettlementRepairCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Clearing the flight also clears the status, because a null flight falls through to the empty
    /// string.
    /// </summary>
    private void DismissSettlementRepair() => SetPendingSettlementRepair(null);

    /// <summary>
    /// Shows the most recent completed flight that still awaits a reward credit and either needs
    /// repair or is in the "pending_repair" state. Flights without an actual arrival are ordered by
    /// their scheduled arrival, and none found clears the banner.
    /// </summary>
    private async Task RefreshSettlementRepairAsync(User ownerUser)
    {
        var completedFlights = await _flightService.GetCompletedFlightsAsync(ownerUser.Id);
        var pendingRepair = completedFlights
            .Where(flight => flight.RewardCreditPending &&
                             (flight.AuthoritySettlementRepairRequired ||
                              string.Equals(flight.AuthoritySettlementState, "pending_repair", StringComparison.Ordinal)))
            .OrderByDescending(flight => flight.ActualArrival ?? flight.ScheduledArrival)
            .FirstOrDefault();
        SetPendingSettlementRepair(pendingRepair);
    }

    /// <summary>
    /// Ignores the call while busy, when retry is not allowed, or when no verified signed-in career
    /// can be captured. The captured user and session are then used to detect a sign-out or account
    /// switch across each await.
    /// </summary>
    private async Task RetrySettlementRepairAsync()
    {
        if (IsSettlementRepairBusy || !CanRetrySettlementRepair ||
            !TryCaptureCurrentAuthenticatedCareer(out var ownerUser, out var ownerSession, requireVerifiedUsername: true))
        {
            return;
        }

        IsSettlementRepairBusy = true;
        SettlementRepairStatus = "Checking…";
        try
        {
            await _flightService.ReconcilePendingAwardsAsync(ownerUser.Id);
            // If the account changed during reconciliation, the banner is left untouched; finally
            // still clears the busy flag.
            if (!IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser, requireVerifiedUsername: true)) return;
            await RefreshSettlementRepairAsync(ownerUser);
            // A refresh that found nothing has already cleared the status through
            // SetPendingSettlementRepair; only a flight that is still pending gets the retry
            // message.
            if (_pendingSettlementRepair is not null)
                SettlementRepairStatus = "Still pending. Melsavio will keep retrying.";
        }
        catch (Exception exception)
        {
            // The failure status is written only while the same user and session are still
            // current.
            if (IsAuthenticatedUserOperationCurrent(ownerSession, ownerUser, requireVerifiedUsername: true))
            {
                SettlementRepairStatus = IsRetryableSealedFlightCompletionFailure(exception)
                    ? "Still pending. Melsavio will keep retrying."
                    : "Couldn’t verify yet. Try again later.";
            }
        }
        finally
        {
            IsSettlementRepairBusy = false;
        }
    }

    /// <summary>
    /// Null parts become empty and a negative generation becomes 0. Example: owner "u1", Id " n-7
    /// ", Generation -2 gives "u1|n-7|0". The key ties a delivered letter and a deferral to one
    /// owner, notice and generation.
    /// </summary>
    internal static string CareerNoticeDeliveryKey(string? ownerUid, CareerAuthorityNotice? notice)
        => $"{ownerUid?.Trim()}|{notice?.Id?.Trim()}|{Math.Max(0, notice?.Generation ?? 0)}";

    internal static bool IsAlphaAcceptanceNotice(CareerAuthorityNotice? notice)
        => string.Equals(notice?.Kind, "alpha_application_acceptance_granted", StringComparison.Ordinal);

    /// <summary>
    /// Only generation 1 with well-formed notice, offer and airline ids is accepted; any other
    /// alpha notice is neither enriched nor shown.
    /// </summary>
    internal static bool IsWellFormedAlphaAcceptanceNotice(CareerAuthorityNotice? notice)
        => IsAlphaAcceptanceNotice(notice) &&
           notice!.Generation == 1 &&
           IsSafeCareerEntityId(notice.Id) &&
           IsSafeCareerEntityId(notice.OfferId) &&
           IsSafeCanonicalAirlineId(notice.AirlineId);

    private static bool IsSafeCareerEntityId(string? value)
    {
        // After trimming, 8 to 120 characters, each an ASCII letter, digit, '-', '.', ':' or '_';
        // null trims to empty and fails the length check.
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length is >= 8 and <= 120 &&
               trimmed.All(character => char.IsAsciiLetterOrDigit(character) ||
                                        character is '-' or '.' or ':' or '_');
    }

    private static bool IsSafeCanonicalAirlineId(string? value)
    {
        // After trimming, 2 to 4 ASCII letters or digits with no lowercase; for example "AB1"
        // passes and "ab1" fails.
        var trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length is >= 2 and <= 4 &&
               string.Equals(trimmed, trimmed.ToUpperInvariant(), StringComparison.Ordinal) &&
               trimmed.All(char.IsAsciiLetterOrDigit);
    }

    internal static JobOffer? FindExactAlphaAcceptanceOffer(User? owner, CareerAuthorityNotice? notice)
    {
        if (owner?.Offers is null || !IsWellFormedAlphaAcceptanceNotice(notice)) return null;

        var offerId = notice!.OfferId.Trim();
        var airlineId = notice.AirlineId.Trim();
        // Taking two matches is enough to tell a unique offer from a duplicate; zero or two
        // matches both return null.
        var matches = owner.Offers
            .Where(offer => offer is not null &&
                            string.Equals(offer.Id?.Trim(), offerId, StringComparison.Ordinal) &&
                            string.Equals(offer.AirlineId?.Trim(), airlineId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    internal static bool TryEnrichAlphaAcceptanceOffer(
        JobOffer? offer,
        CareerAuthorityNotice? notice,
        Airline? airline,
        PilotLevel pilotLevel)
    {
        // Every guard must pass: the offer, the notice and the airline must agree on the trimmed
        // ids, and the airline must be current, not archived, and have a name. Otherwise the offer
        // is left unmodified.
        if (offer is null || airline is null || airline.IsHistoricArchive ||
            !IsWellFormedAlphaAcceptanceNotice(notice) ||
            !string.Equals(offer.Id?.Trim(), notice!.OfferId.Trim(), StringComparison.Ordinal) ||
            !string.Equals(offer.AirlineId?.Trim(), notice.AirlineId.Trim(), StringComparison.Ordinal) ||
            !string.Equals(airline.StableKey, notice.AirlineId.Trim(), StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(airline.Name))
        {
            return false;
        }

        offer.AirlineId = airline.StableKey;
        offer.AirlineName = airline.Name.Trim();
        offer.CountryFlag = airline.CountryFlag;
        // The star rating is cast to int and then clamped, so 0 becomes 1 and 7 becomes 5.
        offer.StarTier = Math.Clamp((int)airline.StarRating, 1, 5);
        offer.SeatRank = pilotLevel.DisplayName();
        // An airline without hubs leaves the hub empty instead of null.
        offer.HubAirport = airline.HubAirports.FirstOrDefault() ?? string.Empty;
        offer.PayDisplay = Economy.PerFlightSalaryDisplay(airline.StarRating, pilotLevel);
        return true;
    }

    /// <summary>
    /// Non-alpha notices always pass. An alpha notice passes only if its letter was delivered, that
    /// is, its delivery key is in deliveredAlphaNames.
    /// </summary>
    internal static IReadOnlyList<CareerAuthorityNotice> SelectDeliverableCareerNotices(
        string ownerUid,
        IEnumerable<CareerAuthorityNotice>? notices,
        IReadOnlyDictionary<string, string> deliveredAlphaNames)
        => (notices ?? Array.Empty<CareerAuthorityNotice>())
            .Where(notice => notice is not null &&
                             (!IsAlphaAcceptanceNotice(notice) ||
                              deliveredAlphaNames.ContainsKey(CareerNoticeDeliveryKey(ownerUid, notice))))
            .ToList();

    /// <summary>
    /// Handles at most 20 well-formed alpha notices. Each matched offer is enriched in place inside
    /// owner.Offers, so the caller's later save persists it. A failed airline lookup skips only
    /// that notice, while cancellation stops the whole loop.
    /// </summary>
    private async Task<List<PreparedAlphaAcceptanceLetter>> ResolveAlphaAcceptanceLettersAsync(
        User owner,
        IEnumerable<CareerAuthorityNotice>? notices,
        CancellationToken cancellationToken)
    {
        var prepared = new List<PreparedAlphaAcceptanceLetter>();
        foreach (var notice in (notices ?? Array.Empty<CareerAuthorityNotice>()).Where(IsWellFormedAlphaAcceptanceNotice).Take(20))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var offer = FindExactAlphaAcceptanceOffer(owner, notice);
            if (offer is null) continue;

            Airline? airline;
            try
            {
                airline = await _airlineService.GetAirlineByIdAsync(notice.AirlineId.Trim());
            }
            catch
            {
                continue;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // TryEnrichAlphaAcceptanceOffer returns false for a null airline, so the
            // null-forgiving access only runs after a successful enrichment.
            if (TryEnrichAlphaAcceptanceOffer(offer, notice, airline, owner.CurrentLevel))
                prepared.Add(new PreparedAlphaAcceptanceLetter(notice, offer, airline!.Name.Trim()));
        }

        return prepared;
    }

    /// <summary>
    /// Fills display fields on each offer in place. Offers whose airline is missing or archived are
    /// left as they are, and lookup exceptions are not caught here, so they reach the caller.
    /// </summary>
    private async Task EnrichRecruitingOffersAsync(User owner, JobOffer[] offers, CancellationToken ct)
    {
        foreach (var offer in offers)
        {
            ct.ThrowIfCancellationRequested();
            var airline = await _airlineService.GetAirlineByIdAsync(offer.AirlineId);
            if (airline is null || airline.IsHistoricArchive) continue;

            offer.AirlineName = airline.Name;
            offer.CountryFlag = airline.CountryFlag;
            offer.SeatRank = owner.CurrentLevel.DisplayName();
            offer.HubAirport = airline.HubAirports.FirstOrDefault() ?? string.Empty;
            offer.PayDisplay = Economy.PerFlightSalaryDisplay(airline.StarRating, owner.CurrentLevel);
        }
    }

    private async Task DeliverRecruitingEmailsAsync(User owner, JobOffer[] offers, CancellationToken ct)
    {
        // Expiry is checked against the time each call runs, so offers that expire before delivery
        // are skipped.
        foreach (var offer in offers.Where(o => !o.IsExpired(DateTime.UtcNow)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await _emailService.SendJobOfferEmailAsync(owner.Id, offer);
            }
            catch (Exception exception)
            {
                // Only the exception type is logged; the loop goes on to the next offer.
                Console.Error.WriteLine("[recruiting] Inbox delivery will retry: " + exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Waits one minute, then checks about every 15 minutes while the session stays current.
    /// Cancelling the session token ends the loop without error, and any other failure is logged
    /// and retried on the next cycle.
    /// </summary>
    private async Task RunRecruitingChecksAsync(AuthenticatedSessionBoundary session)
    {
        try {
            await Task.Delay(TimeSpan.FromMinutes(1), session.Token);
            while (IsAuthenticatedSessionCurrent(session))
            {
                try
                {
                    // The career captured here must belong to the session that started this loop;
                    // otherwise the cycle does nothing but wait.
                    if (CanUseOnlineFeatures &&
                        TryCaptureCurrentAuthenticatedCareer(out var ownerUser, out var ownerSession, requireVerifiedUsername: true) &&
                        ownerSession == session)
                    {
                        // The airline id is recorded before the awaits so a change of airline
                        // during the check can be detected.
                        var lobbyMembershipStableKey = ownerUser.CurrentAirlineId;
                        using var recruitingCts = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                        // One 20-second budget, linked to the session, covers the fetch, the
                        // enrichment and the email delivery of this cycle.
                        recruitingCts.CancelAfter(TimeSpan.FromSeconds(20));
                        var offers = await _careerAuthority.CheckRecruitingOffersAsync(ownerUser.Id, recruitingCts.Token);
                        var normalized = offers.Select(offer => offer.ToJobOffer(ownerUser.CurrentLevel)).ToArray();
                        await EnrichRecruitingOffersAsync(ownerUser, normalized, recruitingCts.Token);
                        // The owner and session are rechecked after the network and enrichment
                        // awaits, before anything is merged or saved.
                        EnsureAuthenticatedUserOperationCurrent(session, ownerUser, requireVerifiedUsername: true);
                        // If the airline changed during the check, the fetched offers are dropped
                        // and the next cycle runs after the usual wait.
                        if (ownerUser.CurrentAirlineId != lobbyMembershipStableKey) { await Task.Delay(TimeSpan.FromMinutes(15), session.Token); continue; }
                        // Only unexpired offers whose Id is not already on the user are added, so
                        // repeated checks never duplicate an offer.
                        foreach (var offer in normalized.Where(offer => !offer.IsExpired(DateTime.UtcNow)))
                            if (ownerUser.Offers.All(existing => existing.Id != offer.Id)) ownerUser.Offers.Add(offer);
                        await _userService.UpdateUserAsync(ownerUser);
                        EnsureAuthenticatedUserOperationCurrent(session, ownerUser, requireVerifiedUsername: true);
                        // The airline is checked again after the save; on a change, no recruiting
                        // emails are sent this cycle.
                        if (ownerUser.CurrentAirlineId != lobbyMembershipStableKey)
                        {
                            await Task.Delay(TimeSpan.FromMinutes(15), session.Token);
                            continue;
                        }
                        await DeliverRecruitingEmailsAsync(ownerUser, normalized, recruitingCts.Token);
                    }
                }
                catch (OperationCanceledException) when (session.Token.IsCancellationRequested) { return; }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("[recruiting] Check will retry: " + exception.GetType().Name);
                }

                // A cancelled session makes this delay throw, and the outer catch then ends the
                // loop.
                await Task.Delay(TimeSpan.FromMinutes(15), session.Token);
            }
        } catch (OperationCanceledException) when (session.Token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Applies the authority state to the user, resolves alpha letters, enriches every offer,
    /// optionally stamps the offline-startup verification, and saves. It then sends recruiting
    /// emails and alpha letters, and returns the notices that may be queued together with the
    /// airline names of the delivered letters.
    /// </summary>
    private async Task<PreparedCareerNoticeDelivery> ApplyPersistAndPrepareCareerNoticesAsync(
        User owner,
        CareerAuthorityState authority,
        bool markOfflineStartupVerified,
        CancellationToken cancellationToken)
    {
        authority.ApplyTo(owner);

        // Alpha acceptance letters are resolved before the save so their enriched offers are persisted.
        var alphaLetters = await ResolveAlphaAcceptanceLettersAsync(owner, authority.PendingNotices, cancellationToken);
        await EnrichRecruitingOffersAsync(owner, owner.Offers.ToArray(), cancellationToken);

        // Records which uid was verified and when, in UTC; the stamp is saved in the same update
        // as the offers.
        if (markOfflineStartupVerified)
        {
            owner.OfflineStartupVerifiedUid = owner.Id;
            owner.OfflineStartupVerifiedAtUtc = DateTime.UtcNow;
        }
        await _userService.UpdateUserAsync(owner);

        // The save has already happened, so a cancellation here only skips the emails and letters.
        cancellationToken.ThrowIfCancellationRequested();
        await DeliverRecruitingEmailsAsync(owner, owner.Offers.ToArray(), cancellationToken);

        var deliveredAlphaNames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var letter in alphaLetters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await _emailService.SendJobOfferEmailAsync(owner.Id, letter.Offer);
                // A name is recorded only after a successful send; a letter that fails to send
                // keeps its notice out of the returned list.
                deliveredAlphaNames[CareerNoticeDeliveryKey(owner.Id, letter.Notice)] = letter.AirlineName;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("[career-notice] Alpha acceptance letter remains pending: " +
                                        exception.GetType().Name);
            }
        }

        return new PreparedCareerNoticeDelivery(
            SelectDeliverableCareerNotices(owner.Id, authority.PendingNotices, deliveredAlphaNames),
            deliveredAlphaNames);
    }

    /// <summary>
    /// The five text properties read CurrentCareerNoticePresentation, so all must be re-raised
    /// whenever the pending notice or airline name changes.
    /// </summary>
    private void NotifyCareerNoticePresentationChanged()
    {
        OnPropertyChanged(nameof(CareerNoticeEyebrow));
        OnPropertyChanged(nameof(CareerNoticeTitle));
        OnPropertyChanged(nameof(CareerNoticeMessage));
        OnPropertyChanged(nameof(CareerNoticeValue));
        OnPropertyChanged(nameof(CareerNoticeBadge));
    }
    /// <summary>
    /// Accepts only known kinds, requires a positive generation for a flight-reward notice and a
    /// non-blank Id, requires a delivered letter for an alpha notice, and skips the deferred key.
    /// The sort puts any alpha notice first, since true orders before false when descending.
    /// </summary>
    private void QueueCareerNotices(
        User owner,
        IEnumerable<CareerAuthorityNotice> notices,
        IReadOnlyDictionary<string, string>? alphaAirlineNames = null)
    {
        // Only one notice is queued at a time; an alpha acceptance takes precedence over restorations.
        var next = notices?
            .Where(item => item is not null && (item.Kind == "networking_credit_restored" ||
                                               item.Kind == "flight_reward_restored" ||
                                               IsWellFormedAlphaAcceptanceNotice(item)) &&
                            (!string.Equals(item.Kind, "flight_reward_restored", StringComparison.Ordinal) || item.Generation > 0) &&
                           !string.IsNullOrWhiteSpace(item.Id) &&
                           (!IsAlphaAcceptanceNotice(item) ||
                            (alphaAirlineNames?.ContainsKey(CareerNoticeDeliveryKey(owner.Id, item)) ?? false)) &&
                           !string.Equals(CareerNoticeDeliveryKey(owner.Id, item),
                               _deferredCareerNoticeKey, StringComparison.Ordinal))
            .OrderByDescending(IsAlphaAcceptanceNotice)
            .FirstOrDefault();
        // The owner uid and airline name are cleared together with the notice when nothing
        // qualifies.
        _pendingCareerNotice = next;
        _pendingCareerNoticeOwnerUid = next is null ? string.Empty : owner.Id;
        _pendingCareerNoticeAirlineName = next is not null && IsAlphaAcceptanceNotice(next) &&
                                          (alphaAirlineNames?.TryGetValue(
                                              CareerNoticeDeliveryKey(owner.Id, next),
                                              out var airlineName) ?? false)
            ? airlineName
            : string.Empty;
        // Queuing always hides the modal; it is shown again only through
        // TryShowPendingCareerNotice.
        CareerNoticeStatus = string.Empty;
        IsCareerNoticeVisible = false;
        NotifyCareerNoticePresentationChanged();
    }

    /// <summary>
    /// Shows the queued notice only when no other modal or gate is open and the signed-in user owns
    /// it, so a notice queued for one account never appears for another.
    /// </summary>
    private void TryShowPendingCareerNotice()
    {
        if (_pendingCareerNotice is null || CurrentUser is null ||
            IsFtuxVisible || _awaitingCareerWelcome || IsUpdateGateVisible ||
            IsLevelUpVisible || IsHiredVisible || IsContractGigCompletionVisible ||
            IsPmdgPreflightModalVisible ||
            !string.Equals(CurrentUser.Id, _pendingCareerNoticeOwnerUid, StringComparison.Ordinal))
        {
            return;
        }

        CareerNoticeStatus = string.Empty;
        IsCareerNoticeVisible = true;
    }
}
