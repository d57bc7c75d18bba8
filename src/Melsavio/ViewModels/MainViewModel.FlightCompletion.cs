/*
 * Settles a finished flight and then presents the result. OnFlightCompleted captures a
 * FlightCompletionBoundary and deep-copies the grading inside a committed service action. It
 * computes a provisional reward, optionally replaces it with recorded-flight values, and seals
 * those figures into a completion receipt. It then consumes the receipt, re-reads the flight and
 * treats the stored award as authoritative. Shared state (_authenticatedSessionGate,
 * _flightCompletionGeneration, _flightMapViewModel) is checked through IsFlightCompletionCurrent
 * after each await, so a newer session or map stops presentation without undoing the award. The
 * remaining methods turn server outcomes into display metrics, compute rewards, send feedback
 * email, retire the map after the modal is dismissed and refresh the airline catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Melsavio;
using Melsavio.Services;
using Melsavio.Models;
using Melsavio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Represents the main view model for the application, managing navigation and authentication state.
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Async void event handler. Anything thrown from the main body is routed to one of the
        /// typed catch blocks below, and the finally block runs on every exit path, including the
        /// early returns.
        /// </summary>
        private async void OnFlightCompleted(object sender, FlightCompletionReceiptEventArgs e)
        {
            // A false capture means there is nothing to settle. Otherwise completion holds the
            // flight, map, user, session and generation as they were at this moment, and every
            // later IsFlightCompletionCurrent call compares against this snapshot.
            if (!TryCaptureFlightCompletion(sender, e.Receipt, out FlightCompletionBoundary completion))
                return;
            // Declared outside the try so the general catch can tell whether the receipt was
            // sealed. Only an unsealed receipt is cancelled there; a sealed one is left in place.
            bool receiptSealed = false;
            try
            {
            // The using statement ends the flight-operation scope on any early return or
            // exception. On the normal path it is disposed explicitly after the local save flush,
            // before the slower email, refresh and modal steps.
            using (IDisposable updateProtection = FlightUpdateSafety.Shared.EnterFlightOperation())
            {
                LogToFile("OnFlightCompleted: receipt " + completion.Receipt.ReceiptId +
                    " registered for " + completion.FlightId);
                // Assigned only inside the lambda below, so it stays null when the committed
                // action does not run.
                FlightPerformanceCompletionSnapshot performanceSnapshot = null;
                // If the committed action reports false, or no grading could be captured, the
                // handler returns before anything is sealed. The finally block still clears
                // IsFinalizing when this completion is still current.
                if (!completion.Map.TryRunCommittedServiceAction(() =>
                {
                    // A failure in the announcement shutdown is swallowed so that grading is still
                    // stopped and the snapshot is still taken.
                    try
                    {
                        _serviceProvider.GetRequiredService<AnnouncementOrchestrator>().EndFlight();
                    }
                    catch
                    {
                    }
                    // Grading is stopped before it is read, so the snapshot reflects the final
                    // grading state rather than a running one.
                    if (_flightPerformanceService.IsGradingActive)
                        _flightPerformanceService.StopGrading();
                    // SnapshotFlightGrading deep-copies the phases and metrics. Later writes to
                    // TotalScore by ComputeFlightReward and by the recorded-flight override
                    // therefore change only the copy.
                    performanceSnapshot = new FlightPerformanceCompletionSnapshot(
                        SnapshotFlightGrading(_flightPerformanceService.GetCurrentGrading()),
                        _flightPerformanceService.LastFlightWasAssisted,
                        _flightPerformanceService.LastFlightUsedTimeAcceleration,
                        _flightPerformanceService.LastFlightHadPause,
                        _flightPerformanceService.ActiveFlightMinutes,
                        _flightPerformanceService.ObservedTrackNm,
                        _flightPerformanceService.ObservedRouteTrackNm);
                }) || performanceSnapshot?.Grading == null)
                    return;
                // From here on gradingConfig is the private copy, and its TotalScore ends up as
                // the grade that is sealed and displayed.
                RankConfig gradingConfig = performanceSnapshot.Grading;
                Flight completedFlight = completion.Flight;
                // These flags are copied onto the flight before ComputeFlightReward runs, because
                // it reads WasTimeAccelerated and WasDiversion, and because the sealed snapshot
                // below is built from the flight fields.
                completedFlight.WasAssisted = performanceSnapshot.WasAssisted;
                completedFlight.WasTimeAccelerated = performanceSnapshot.WasTimeAccelerated;
                completedFlight.WasPaused = performanceSnapshot.WasPaused;
                (double xpBonus, double moneyBonus) = ComputeFlightReward(
                    gradingConfig, completedFlight, completion.RewardContext, performanceSnapshot);
                FlightRecoveryPreview recorded = e.RecordedFlight;
                // The `== true` comparison treats a null recording and a recording that cannot be
                // accepted the same way, so computed values are kept in both cases.
                if (recorded?.CanAcceptRecorded == true)
                {
                    gradingConfig.TotalScore = recorded.GradePercent.Value;
                    xpBonus = recorded.AwardedXp.Value;
                    // Recorded money is stored in cents. For example, 12345 cents becomes 123.45.
                    moneyBonus = recorded.AwardedMoneyCents.Value / 100d;
                    completedFlight.ObservedActiveFlightSeconds = recorded.ActiveSeconds;
                    completedFlight.ObservedRouteCoverage = recorded.Progress;
                    completedFlight.RewardFactor = recorded.Progress;
                }
                // The sealed snapshot freezes the figures to be awarded. FinalXp truncates the
                // double, so 152.9 becomes 152. RecordedFlightQuote is empty when there is no
                // recording.
                receiptSealed = _flightService.TrySealFlightCompletionReceipt(
                    completion.Receipt,
                    new FlightCompletionAwardSnapshot
                    {
                        RecordedFlightQuote = e.RecordedFlight?.QuoteId ?? string.Empty,
                        FinalXp = (int)xpBonus,
                        FinalMoney = (decimal)moneyBonus,
                        GradePercent = gradingConfig.TotalScore,
                        FailureTier = completedFlight.FailureTier,
                        WasAssisted = completedFlight.WasAssisted,
                        WasTimeAccelerated = completedFlight.WasTimeAccelerated,
                        WasPaused = completedFlight.WasPaused,
                        WasDiversion = completedFlight.WasDiversion,
                        ObservedActiveFlightSeconds = completedFlight.ObservedActiveFlightSeconds,
                        ObservedRouteCoverage = completedFlight.ObservedRouteCoverage,
                        RewardFactor = completedFlight.RewardFactor,
                        AircraftMatchTier = completedFlight.AircraftMatchTier,
                        AircraftMatchSamples = completedFlight.AircraftMatchSamples,
                        AircraftMatchExactSamples = completedFlight.AircraftMatchExactSamples,
                        AircraftMatchFamilySamples = completedFlight.AircraftMatchFamilySamples,
                        AircraftMatchXpBonus = completedFlight.AircraftMatchXpBonus,
                        AircraftMatchMoneyBonus = completedFlight.AircraftMatchMoneyBonus
                    });
                // When sealing fails the handler stops here. Nothing is consumed, and the finally
                // block resets IsFinalizing.
                if (!receiptSealed) return;
                // The finalizing flag is raised only on a map that still belongs to this
                // completion. The finally block lowers it again.
                if (IsFlightCompletionCurrent(completion))
                    completion.Map.IsFinalizing = true;
                LogToFile("Award start: flightId=" + completion.FlightId);
                (int awardedXP, decimal awardedSalary) = await RetrySealedFlightCompletionAsync(
                    () => _flightService.ConsumeFlightCompletionReceiptAsync(completion.Receipt),
                    null,
                    (attempt, error) => Console.Error.WriteLine(
                        $"[Melsavio] sealed completion retry {attempt}/2 " +
                        $"for {completion.FlightId}: {error.Message}"));
                // The flight is re-read and must be awarded, have no pending credit, and belong to
                // the captured user by exact ordinal comparison of the trimmed id. Any other state
                // throws into the general catch, where the receipt is not cancelled because it is
                // already sealed.
                Flight settledFlight = await _flightService.GetFlightAsync(completion.FlightId);
                if (settledFlight?.IsAwarded != true || settledFlight.RewardCreditPending ||
                    !string.Equals(settledFlight.UserId?.Trim(), completion.UserId, StringComparison.Ordinal))
                    throw new InvalidOperationException("The exact completion receipt did not settle the flight.");
                // Stored server values overwrite the locally computed ones on the captured flight.
                // The grade is taken only when the settled flight has one, while XP and salary are
                // always replaced.
                ApplyAuthoritativeOutcomeForPresentation(completion.Flight, settledFlight);
                if (settledFlight.HasGrade)
                    gradingConfig.TotalScore = settledFlight.AwardedGradePercent;
                xpBonus = settledFlight.AwardedXP;
                moneyBonus = (double)settledFlight.AwardedSalary;
                // Always true on this path, because the settlement check above has already passed.
                bool rewardConfirmed = true;
                LogToFile("Award finished");
                // The award is settled at this point. Every later current-check only decides
                // whether to keep presenting to a session or map that may have changed during an
                // await.
                if (!IsFlightCompletionCurrent(completion)) return;
                completion.Map.ConfirmSettledFlight(completion.FlightId);
                try
                {
                    // The flush is bounded to 10 seconds. A timeout or failure becomes a status
                    // message on the map rather than failing the completion.
                    using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await _flightPerformanceService.FlushPendingSavesAsync(cleanupTimeout.Token);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Melsavio] awarded flight grading cleanup pending: {ex}");
                    if (IsFlightCompletionCurrent(completion))
                        completion.Map.FlightStatus =
                            "Flight completed. Local saving is pending. Keep Melsavio open and check available disk space.";
                }
                // Ends update protection early, because the email, refresh and modal steps can
                // wait on the network or on the user.
                updateProtection.Dispose();
                if (!IsFlightCompletionCurrent(completion)) return;
                // Email is sent only when consuming the receipt actually produced XP or salary.
                if (awardedXP > 0 || awardedSalary > 0m)
                {
                    await SendFlightFeedbackEmailAsync(completion.UserId, gradingConfig.TotalScore, completedFlight);
                    if (!IsFlightCompletionCurrent(completion)) return;
                }
                // The returned task is not awaited.
                _analyticsService.TrackFlightCompletedAsync(
                    completedFlight, completion.User, completion.CompletionPage);
                await RefreshAfterFlightCompletion(completion);
                if (!IsFlightCompletionCurrent(completion)) return;
                LogToFile($"Refresh finished: CurrentXP={completion.User.CurrentXP}");
                // Not awaited. MasteryBefore is the value captured with the completion, so
                // milestones compare against the state before this flight.
                QueueSettlementMilestonesAsync(settledFlight, completion.Session, completion.User, completion.MasteryBefore);
                try
                {
                    // A statistics failure leaves the count at 0, so the modal is still shown.
                    int completedFlightCount = 0;
                    try { completedFlightCount = (await _flightService.GetFlightStatisticsAsync(completion.UserId)).CompletedFlights; }
                    catch { }
                    if (!IsFlightCompletionCurrent(completion)) return;
                    // rewardConfirmed is passed through so the modal can present the reward as
                    // confirmed.
                    await ShowFlightPerformanceModal(completion, gradingConfig, xpBonus, moneyBonus, completedFlightCount, rewardConfirmed);
                }
                catch (Exception ex)
                {
                    // Modal failures are logged and swallowed so they never reach the outer catch,
                    // which would otherwise try to cancel the receipt or show a recovery failure.
                    Console.Error.WriteLine("[Melsavio] performance modal failed: " + ex.Message);
                }
            }
            }
            catch (FlightStartRequiresDepartureGroundException rejection)
            {
                // The service rejected the completion and requires a fresh start on departure
                // ground. The rejection's own user, attempt and telemetry generation are handed to
                // the map together with the captured flight id.
                Console.Error.WriteLine("[Melsavio] completion rejected for departure-ground restart " +
                    completion.FlightId + ": " + rejection.Message);
                if (IsFlightCompletionCurrent(completion))
                    await completion.Map.PresentFreshStartGroundRejectionAsync(
                        rejection.UserId,
                        completion.FlightId,
                        rejection.FlightAttemptId,
                        rejection.TelemetryGeneration,
                        completion.Flight.DepartureAirport,
                        rejection.Message,
                        false);
            }
            catch (FlightCompletionNotReadyException)
            {
                // Completion was not ready yet, so the flight is reopened as unfinished. A
                // recorded flight shows a recovery failure; otherwise the map resumes the
                // unfinished completion.
                if (IsFlightCompletionCurrent(completion))
                {
                    FlightService.ReopenUnfinishedFlightState(completion.Flight);
                    if (e.RecordedFlight != null)
                    {
                        completion.Map.IsFinalizing = false;
                        completion.Map.ShowRecordedRecoveryFailure(true);
                    }
                    else
                    {
                        completion.Map.ResumeUnfinishedCompletion(completion.FlightId);
                    }
                }
            }
            catch (FlightSettlementPendingException pending)
            {
                // Settlement is pending repair. The flight is reloaded (falling back to the
                // captured copy when the load returns null), and currency is checked again after
                // that await before the repair state is set.
                Console.Error.WriteLine("[Melsavio] completion receipt pending repair for " +
                    completion.FlightId + ": " + pending.Message);
                if (IsFlightCompletionCurrent(completion))
                {
                    Flight loadedFlight = await _flightService.GetFlightAsync(completion.FlightId) ??
                        completion.Flight;
                    if (IsFlightCompletionCurrent(completion))
                        SetPendingSettlementRepair(loadedFlight, "");
                }
            }
            catch (Exception ex)
            {
                // Recorded flights get a non-pending recovery failure. The receipt is cancelled
                // only when it was never sealed, so a sealed award is never withdrawn from here.
                Console.Error.WriteLine($"[Melsavio] completion receipt worker failed: {ex}");
                if (e.RecordedFlight != null && IsFlightCompletionCurrent(completion))
                    completion.Map.ShowRecordedRecoveryFailure(false);
                if (!receiptSealed)
                    _flightService.CancelUnsealedFlightCompletionReceipt(completion.Receipt);
            }
            finally
            {
                // The generation and map are read together under the session lock, so IsFinalizing
                // is cleared only on the map that this completion raised it on.
                bool clearFinalizing;
                lock (_authenticatedSessionGate)
                {
                    clearFinalizing = _flightCompletionGeneration ==
                        completion.Generation && ReferenceEquals(
                            _flightMapViewModel, completion.Map);
                }
                if (clearFinalizing)
                    completion.Map.IsFinalizing = false;
            }
        }

        /// <summary>
        /// Shows the performance modal on the UI thread and wires its continue action. finalScore
        /// is -1 when the flight has no grade, and it is passed to history navigation in that form.
        /// </summary>
        private async Task ShowFlightPerformanceModal(FlightCompletionBoundary completion,
            RankConfig gradingConfig, double xpBonus, double moneyBonus, int completedFlights,
            bool rewardConfirmed)
        {
            if (!IsFlightCompletionCurrent(completion)) return;
            var finalXp = (int)xpBonus;
            var finalMoney = (decimal)moneyBonus;
            double finalScore = completion.Flight.HasGrade
                ? gradingConfig.TotalScore
                : -1d;
            // Set to 1 through Interlocked.Exchange by the first FlightFinished event that passes
            // the checks, so navigation and map retirement run at most once even if the event
            // fires repeatedly.
            int continueStarted = 0;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The check and the modal setup share one lock region, so the map cannot be
                // swapped between the check and ShowPerformanceModal.
                lock (_authenticatedSessionGate)
                {
                    if (!IsFlightCompletionCurrent(completion) || !ReferenceEquals(
                        _flightMapViewModel, completion.Map)) return;
                    completion.Map.ShowPerformanceModal(
                        gradingConfig, xpBonus, moneyBonus, completedFlights, completion.Flight,
                        rewardConfirmed, completion.ProgressBefore,
                        CareerProgressSnapshot.Capture(completion.User));
                    FlightPerformanceViewModel performance = completion.Map.PerformanceViewModel;
                    if (performance == null) return;
                    // The handler ignores events from any other sender and stops if a newer
                    // performance view model has replaced this one.
                    performance.FlightFinished += async (eventSender, _) =>
                {
                    if (!ReferenceEquals(eventSender, performance) ||
                        Interlocked.Exchange(ref continueStarted, 1) != 0 ||
                        !IsFlightCompletionCurrent(completion) ||
                        !ReferenceEquals(completion.Map.PerformanceViewModel, performance))
                        return;
                    // The modal is hidden, pending gig completion is shown and the map is retired
                    // only after history navigation succeeds and the same map and performance view
                    // model are still current.
                    if (!await NavigateToHistoryAfterAwardAsync(
                        completion, finalXp, finalMoney, finalScore) ||
                        !IsFlightCompletionCurrent(completion) ||
                        !ReferenceEquals(_flightMapViewModel, completion.Map) ||
                        !ReferenceEquals(completion.Map.PerformanceViewModel, performance))
                        return;
                    completion.Map.IsPerformanceModalVisible = false;
                    await ShowPendingContractGigCompletionAsync(completion);
                    RetireCompletedFlightMap(completion);
                };
                }
            });
        }

        /// <summary>
        /// A map is retired only when its generation still matches, it is still the tracked map, it
        /// is not the page on screen, and it has no active flight. Incrementing the generation
        /// makes every pending check for this completion fail.
        /// </summary>
        private void RetireCompletedFlightMap(FlightCompletionBoundary completion)
        {
            FlightMapViewModel retiredMap = null;
            lock (_authenticatedSessionGate)
            {
                if (_flightCompletionGeneration != completion.Generation ||
                    !ReferenceEquals(_flightMapViewModel, completion.Map) ||
                    ReferenceEquals(_currentViewModel, completion.Map) ||
                    completion.Map.ActiveFlight != null) return;
                retiredMap = completion.Map;
                _flightMapViewModel = null;
                _flightCompletionGeneration++;
            }
            if (retiredMap == null) return;
            // Detaching events, disposing and notifying happen outside the lock once the map is no
            // longer referenced from the tracked field.
            DetachFlightMapViewModelEvents(retiredMap);
            retiredMap.Dispose();
            NotifyFlightMapViewModelChanged();
        }

        /// <summary>
        /// Copies the settled server outcome onto the captured flight used for presentation. The
        /// grade breakdown and landing summary are assigned through Clone() rather than as the
        /// source's own objects.
        /// </summary>
        private static void ApplyAuthoritativeOutcomeForPresentation(
            Flight target,
            Flight source)
        {
            target.AwardedGradePercent = source.AwardedGradePercent;
            target.FailureTier = source.FailureTier;
            target.WasDiversion = source.WasDiversion;
            target.ObservedActiveFlightSeconds = source.ObservedActiveFlightSeconds;
            target.ObservedRouteCoverage = source.ObservedRouteCoverage;
            target.RewardFactor = source.RewardFactor;
            target.AircraftMatchTier = source.AircraftMatchTier;
            target.AircraftMatchSamples = source.AircraftMatchSamples;
            target.AircraftMatchExactSamples = source.AircraftMatchExactSamples;
            target.AircraftMatchFamilySamples = source.AircraftMatchFamilySamples;
            target.AircraftMatchXpBonus = source.AircraftMatchXpBonus;
            target.AircraftMatchMoneyBonus = source.AircraftMatchMoneyBonus;
            target.WorldEventId = source.WorldEventId;
            target.EventRewardMultiplier = source.EventRewardMultiplier;
            target.EventXpBonus = source.EventXpBonus;
            target.EventMoneyBonus = source.EventMoneyBonus;
            target.AuthorityVerificationStatus = source.AuthorityVerificationStatus;
            target.AuthorityUpgradeRequired = source.AuthorityUpgradeRequired;
            target.AuthorityZeroAwardReason = source.AuthorityZeroAwardReason;
            target.AuthoritySettlementState = source.AuthoritySettlementState;
            target.AuthoritySettlementEvidenceAccepted = source.AuthoritySettlementEvidenceAccepted;
            target.AuthoritySettlementRepairRequired = source.AuthoritySettlementRepairRequired;
            target.AuthoritySettlementRetryable = source.AuthoritySettlementRetryable;
            target.AuthoritySettlementRepairAction = source.AuthoritySettlementRepairAction;
            target.AuthoritySettlementReasonCode = source.AuthoritySettlementReasonCode;
            target.AuthoritySettlementFailureStage = source.AuthoritySettlementFailureStage;
            target.WasRewardCompensated = source.WasRewardCompensated;
            target.CompensationAwardedXP = source.CompensationAwardedXP;
            target.CompensationAwardedSalary = source.CompensationAwardedSalary;
            target.CompensationReason = source.CompensationReason;
            target.AuthorityGradeBreakdown = source.AuthorityGradeBreakdown?.Clone();
            target.AuthorityLandingSummary =
                source.AuthorityLandingSummary?.Clone();
            target.AwardedXP = source.AwardedXP;
            target.AwardedSalary = source.AwardedSalary;
        }

        /// <summary>
        /// Rebuilds the General phase from the settled flight. The score is clamped to 0–100, so
        /// 104.2 becomes 100. At most one explanation row is added, chosen in this order:
        /// compensation, upgrade required, incomplete telemetry, incomplete phase coverage, then
        /// any other zero-award reason.
        /// </summary>
        internal static void ApplyAuthoritativeGradingPresentation(
            RankConfig gradingConfig,
            Flight settledFlight)
        {
            if (settledFlight.HasGrade)
            {
                gradingConfig.TotalScore =
                    Math.Clamp(settledFlight.AwardedGradePercent, 0d, 100d);
            }

            var displayedMetrics = new List<Metric>();
            // A null reason becomes empty, and whitespace is trimmed so that padded reason codes
            // still match the ordinal comparisons below.
            string zeroAwardReason = settledFlight.AuthorityZeroAwardReason?.Trim()
                ?? string.Empty;
            if (settledFlight.WasRewardCompensated)
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    "Melsavio restored this flight reward",
                    $"+{settledFlight.CompensationAwardedXP:N0} XP and " +
                    $"+{settledFlight.CompensationAwardedSalary:C2} were restored."));
            }
            else if (settledFlight.AuthorityUpgradeRequired ||
                     string.Equals(zeroAwardReason, "authoritative_telemetry_required",
                                  StringComparison.Ordinal))
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    "Update required — this flight was recorded, but no reward was issued",
                    "This flight began before secure grading was enabled. No reward was issued. " +
                    "Update Melsavio, then start the next flight again."));
            }
            else if (string.Equals(zeroAwardReason, "telemetry_incomplete",
                                  StringComparison.Ordinal))
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    "Secure flight data was incomplete — flight recorded, no reward issued",
                    "The flight was recorded, but the server did not receive enough trusted flight data. No reward was issued."));
            }
            else if (string.Equals(zeroAwardReason, "telemetry_distribution_incomplete",
                                  StringComparison.Ordinal))
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    "Not enough flight phases were verified — flight recorded, no reward issued",
                    "The flight was recorded, but too little trusted data covered takeoff, cruise, approach, and landing. No reward was issued."));
            }
            else if (!string.IsNullOrWhiteSpace(zeroAwardReason))
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    "Server verification did not allow a reward — the flight was still recorded",
                    "The flight was recorded, but no reward was issued because secure verification was incomplete."));
            }

            AuthoritativeGradeBreakdown breakdown =
                settledFlight.AuthorityGradeBreakdown;
            // Deduction rows appear only for a graded flight whose breakdown uses the
            // "authoritative-grading-v1" contract, and they are added after any explanation row.
            // Otherwise a score or N/A fallback is added only when no explanation row exists.
            if (settledFlight.HasGrade &&
                breakdown != null &&
                string.Equals(breakdown.Contract, "authoritative-grading-v1",
                              StringComparison.Ordinal))
            {
                List<AuthoritativeGradeDeduction> deductions =
                    breakdown.Deductions ?? new List<AuthoritativeGradeDeduction>();
                if (deductions.Count == 0)
                {
                    displayedMetrics.Add(new Metric
                    {
                        Name = "Server-verified flight — no score deductions",
                        Phase = FlightPhase.General,
                        Status = "Passed",
                        IsBoolCheck = true,
                        DisplayThreshold = $"Final score {breakdown.GradePercent:0.#}%"
                    });
                }
                else
                {
                    foreach (AuthoritativeGradeDeduction deduction in deductions)
                    {
                        string label = string.IsNullOrWhiteSpace(deduction.Label)
                            ? "Flight check"
                            : deduction.Label.Trim();
                        // Positive points fail the row, so 3.5 shows "-3.5 points" and 4 shows "-4
                        // points". Zero or negative points are shown as passed with no deduction.
                        displayedMetrics.Add(new Metric
                        {
                            Name = deduction.Points > 0d
                                ? $"{label} — -{deduction.Points:0.#} points"
                                : $"{label} — no deduction",
                            Phase = FlightPhase.General,
                            Status = deduction.Points > 0d ? "Failed" : "Passed",
                            IsBoolCheck = true
                        });
                    }
                }
            }
            else if (displayedMetrics.Count == 0 && settledFlight.HasGrade)
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    $"Server-verified final score — {gradingConfig.TotalScore:0.#}%",
                    $"Final score {gradingConfig.TotalScore:0.#}%. A detailed server breakdown is not available for this flight."));
            }
            else if (displayedMetrics.Count == 0)
            {
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    "Flight recorded — score unavailable",
                    "Melsavio recorded the flight, but no trustworthy final score was available. This is shown as N/A, not 0%."));
            }

            // The landing row is added only for the "authoritative-landing-v1" contract, and it is
            // added regardless of which score rows came before it.
            AuthoritativeLandingSummary landing =
                settledFlight.AuthorityLandingSummary;
            if (landing != null &&
                string.Equals(landing.Contract, "authoritative-landing-v1",
                              StringComparison.Ordinal))
            {
                string quality = string.IsNullOrWhiteSpace(landing.Quality)
                    ? "Recorded"
                    : landing.Quality.Trim();
                // Both touchdown values are required. A vertical speed of -180.4 with 1.234 G
                // becomes "180 fpm, 1.23 G. ".
                string touchdown = landing.TouchdownVerticalSpeedFpm.HasValue &&
                                   landing.TouchdownGForce.HasValue
                    ? $"{Math.Abs(landing.TouchdownVerticalSpeedFpm.Value):0} fpm, " +
                      $"{landing.TouchdownGForce.Value:0.00} G. "
                    : "Touchdown measurements were unavailable. ";
                // A verified arrival wins. Otherwise the distance from the planned arrival is
                // shown when it is known, for example "Landed 3.4 nm from the planned arrival.".
                string arrival = landing.ArrivalVerified
                    ? "Arrival airport verified."
                    : landing.DistanceToArrivalNm.HasValue
                        ? $"Landed {landing.DistanceToArrivalNm.Value:0.0} nm from the planned arrival."
                        : "Arrival airport was not verified.";
                // The name uses the trimmed touchdown text, while the explanation keeps the
                // trailing space that separates it from the arrival sentence.
                displayedMetrics.Add(BuildAuthorityExplanationMetric(
                    $"Landing — {quality} · {touchdown.Trim()} {arrival}",
                    touchdown + arrival));
            }
            // A missing General phase is created with weight 100 and inserted first, and the list
            // is assigned back in case Phases was null. Its metrics are replaced outright rather
            // than merged.
            List<PhaseConfig> phases =
                gradingConfig.Phases ?? new List<PhaseConfig>();
            PhaseConfig generalPhase = phases.FirstOrDefault(phase =>
                phase.Phase == FlightPhase.General);
            if (generalPhase == null)
            {
                generalPhase = new PhaseConfig
                {
                    Phase = FlightPhase.General,
                    Weight = 100d
                };
                phases.Insert(0, generalPhase);
                gradingConfig.Phases = phases;
            }
            generalPhase.Metrics = displayedMetrics;
            generalPhase.Score = gradingConfig.TotalScore;
        }

        /// <summary>
        /// Explanation rows are N/A boolean checks that carry their sentence in DisplayThreshold.
        /// </summary>
        private static Metric BuildAuthorityExplanationMetric(
            string name, string explanation)
        {
            return new Metric
            {
                Name = name,
                Phase = FlightPhase.General,
                Status = "N/A",
                IsBoolCheck = true,
                DisplayThreshold = explanation
            };
        }

        /// <summary>
        /// The synthetic flight sets AuthorityUpgradeRequired, so the update-required explanation
        /// is always the row that ApplyAuthoritativeGradingPresentation adds here.
        /// </summary>
        internal static void ApplyTelemetryUpgradeExplanation(
            RankConfig gradingConfig)
        {
            ApplyAuthoritativeGradingPresentation(
                gradingConfig,
                new Flight
                {
                    AwardedGradePercent = -1d,
                    AuthorityVerificationStatus =
                        "legacy-unverified-zero-award",
                    AuthorityUpgradeRequired = true,
                    AuthorityZeroAwardReason =
                        "authoritative_telemetry_required"
                });
        }

        /// <summary>
        /// Returns null for a null source. Otherwise it builds new RankConfig, PhaseConfig and
        /// Metric objects field by field, so edits to the result do not reach the source's lists.
        /// </summary>
        private static RankConfig SnapshotFlightGrading(RankConfig source)
        {
            if (source == null) return null;
            return new RankConfig
            {
                Rank = source.Rank,
                AirlineAccess = source.AirlineAccess,
                TotalScore = source.TotalScore,
                Phases = source.Phases.Select(phase => new PhaseConfig
                {
                    Phase = phase.Phase,
                    Weight = phase.Weight,
                    Score = phase.Score,
                    Metrics = phase.Metrics.Select(metric => new Metric
                    {
                        Name = metric.Name,
                        SimVarName = metric.SimVarName,
                        Unit = metric.Unit,
                        Threshold = metric.Threshold,
                        IsMax = metric.IsMax,
                        IsBoolCheck = metric.IsBoolCheck,
                        ExpectedValue = metric.ExpectedValue,
                        Phase = metric.Phase,
                        Status = metric.Status,
                        ActualValue = metric.ActualValue,
                        DisplayThreshold = metric.DisplayThreshold
                    }).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// Applies all reward multipliers. Expects grading.TotalScore (0–100) to be set.
        /// Returns (totalXP, totalSalary).
        /// </summary>
        private (double xp, double salary) ComputeFlightReward(
            RankConfig grading, Flight flight, FlightRewardContext rewardContext,
            FlightPerformanceCompletionSnapshot performance)
        {
            // ── 1. Grade quotient (normalized 0.0–1.0) ────────────────────────
            var score = Economy.NormalizePerformanceScore(grading.TotalScore);

            // ── 1b. Failed-diversion grade penalty ────────────────────────────
            // If the pilot landed at the wrong airport, the grade is penalised
            // before the failure-tier ladder runs.
            if (flight.WasDiversion)
            {
                // The penalised value is written back so that DetectFailureTier, which receives
                // grading, sees the post-penalty score.
                score = Economy.ApplyDiversionGradePenalty(score);
                grading.TotalScore = score;
            }

            // ── 1c. Failure tier ladder ────────────────────────────────────────
            flight.FailureTier = Economy.DetectFailureTier(grading, flight.WasDiversion);

            // Active minutes become seconds with negatives clamped to 0, so 90.5 minutes becomes
            // 5430 seconds.
            var actualMinutes = performance.ActiveFlightMinutes;
            flight.ObservedActiveFlightSeconds = Math.Max(0d, actualMinutes * 60d);
            var scheduledMinutes = flight.ScheduledDuration.TotalMinutes;
            // A scheduled flight with no active minutes earns a zero score.
            if (actualMinutes <= 0 && scheduledMinutes > 0)
            {
                score = 0;
                grading.TotalScore = 0;
            }

            // Great-circle distance is preferred, and flight.Distance is used only when that
            // distance is not positive.
            var routeNm = RouteDataLoader.GreatCircleNm(flight.DepartureAirport, flight.ArrivalAirport);
            var rewardNm = routeNm > 0 ? routeNm : flight.Distance;

            // The flight's own employer tier is used when a star override exists or the archive
            // pack is owned. Archive and historic employers are then capped at the star tier the
            // current level allows.
            var tier = flight.RewardStarTierOverride.HasValue ? flight.EmployerTier : rewardContext.EmployerTier;
            var currentLevel = rewardContext.CurrentLevel;
            bool ownsArchivePack =
                !string.IsNullOrWhiteSpace(flight.ArchiveRoutePackId) &&
                rewardContext.OwnsArchiveRoutePack;
            if (ownsArchivePack)
            {
                tier = flight.EmployerTier;
            }
            if (ownsArchivePack || Airline.IsHistoricArchiveEmployer(null, flight.AirlineId))
            {
                var levelStarCap = (AirlineStarRating)Airline.MaxStarTierFor(currentLevel);
                if ((int)tier > (int)levelStarCap) tier = levelStarCap;
            }

            // Ideal time is 35 minutes shorter than scheduled, with a minimum of 1, so a
            // 120-minute schedule gives 85. Only accelerated flights are measured against it.
            var idealMinutes = Math.Max(1d, scheduledMinutes - 35d);
            var elapsedFactor = flight.WasTimeAccelerated
                ? Economy.ProportionalTimeFactor(actualMinutes, idealMinutes)
                : Economy.TrueTimeFactor(actualMinutes, scheduledMinutes);
            double timeFactor = elapsedFactor;
            // Coverage is the tracked route distance divided by the reward distance, clamped to
            // 0–1. For example, 240 nm over 300 nm gives 0.8.
            double routeCoverage = rewardNm > 0
                ? Math.Clamp(performance.ObservedRouteTrackNm / rewardNm, 0d, 1d)
                : 0d;
            flight.ObservedRouteCoverage = routeCoverage;
            // In real time, covering route distance sets a floor on the factor. Progress of 0.6
            // divided by the 0.80 target gives 0.75, so timeFactor is at least 0.75.
            if (!flight.WasTimeAccelerated && actualMinutes > 0 && rewardNm > 0)
            {
                double routeProgress = Math.Min(1d, performance.ObservedTrackNm / rewardNm);
                const double coverageTarget = 0.80d;
                double coverageFactor = Math.Clamp(routeProgress / coverageTarget, 0d, 1d);
                timeFactor = Math.Max(elapsedFactor, coverageFactor);
            }
            // Diversions cap the factor after the coverage floor, so the floor cannot lift a
            // diverted flight above the cap.
            if (flight.WasDiversion) timeFactor = Math.Min(timeFactor, Economy.DiversionRewardFactorCap);
            flight.RewardFactor = timeFactor;

            var xpBoostMultiplier = rewardContext.XpMultiplier;
            // Diverted flights are evaluated with no aircraft-match tier.
            var baseMatchBonus = flight.WasDiversion
                ? AircraftMatchService.BonusForTier(AircraftMatchTier.None)
                : AircraftMatchService.BonusForTier(flight.AircraftMatchTier);
            // Each reward is computed with and without the match bonus. The difference, floored at
            // zero, is stored as the match bonus, and the returned totals include it.
            var xpWithoutMatch = Economy.FinalXpForFlight(
                rewardNm, score, tier, timeFactor, xpBoostMultiplier, false);
            var xp = Economy.FinalXpForFlight(
                rewardNm, score, tier, timeFactor, xpBoostMultiplier, baseMatchBonus.HasBonus);
            var salaryWithoutMatch = Economy.FinalSalaryForFlight(
                tier, rewardNm, score, currentLevel, timeFactor, false);
            var salary = Economy.FinalSalaryForFlight(
                tier, rewardNm, score, currentLevel, timeFactor,
                baseMatchBonus.HasBonus);
            var finalXpBonus = Math.Max(0, xp - xpWithoutMatch);
            var finalMoneyBonus = Math.Max(0m, salary - salaryWithoutMatch);
            flight.AircraftMatchXpBonus = finalXpBonus;
            flight.AircraftMatchMoneyBonus = finalMoneyBonus;
            return (xp, (double)salary);
        }

        /// <summary>
        /// Sends no email when the user id is blank or the flight belongs to someone else. A score
        /// of 97 or more gets a commendation, and a score under 45 or a tier of Crash or worse gets
        /// a warning. For example, 96.9 on a clean flight sends nothing. Any failure is only
        /// logged.
        /// </summary>
        private async Task SendFlightFeedbackEmailAsync(
            string userId, double performanceScore, Flight flight)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userId) ||
                    (flight != null && !string.Equals(flight.UserId, userId, StringComparison.Ordinal)))
                    return;
                string routeTitle = flight != null
                    ? flight.RouteDisplay + " flight (" + flight.CompletedDateDisplay + ")"
                    : "your last flight";
                var flightDetails = flight != null
                    ? FlightCardInfo.FromFlight(flight)
                    : null;
                var failureTier = flight?.FailureTier ?? FlightFailureTier.Clean;
                if (performanceScore >= 97)
                {
                    await _emailService.SendCommendationEmailAsync(
                        userId, routeTitle, flightDetails);
                }
                else if (performanceScore < 45 || failureTier >= FlightFailureTier.Crash)
                {
                    string reason = "an unsafe or incomplete flight";
                    await _emailService.SendWarningEmailAsync(
                        userId, routeTitle, reason, flightDetails);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Melsavio] flight feedback email failed: " + ex.Message);
            }
        }

        /// <summary>Re-reads the airline's typed live catalog after a saved change.</summary>
        private void OnAirlineCatalogChanged(object sender, EventArgs e)
        {
            // Work is posted to the UI thread. The airline is fetched outside the lock, then the
            // session is re-checked under the lock before it is assigned, so a switched user never
            // receives it.
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    if (!TryCaptureCurrentAuthenticatedCareer(
                        out User ownerUser,
                        out AuthenticatedSessionBoundary ownerSession,
                        true))
                        return;
                    Airline airline = string.IsNullOrEmpty(ownerUser.CurrentAirlineId)
                        ? null
                        : await _airlineService.GetAirlineByIdAsync(ownerUser.CurrentAirlineId);
                    string page;
                    lock (_authenticatedSessionGate)
                    {
                        if (!IsAuthenticatedUserOperationCurrent(
                            ownerSession, ownerUser, true)) return;
                        ownerUser.CurrentAirline = airline;
                        // While finalizing, the airline is stored but the page is not refreshed.
                        // The refresh runs outside the lock using the captured page name.
                        if (IsFinalizing) return;
                        page = _currentPage;
                    }
                    RefreshCapturedPage(page, false);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Melsavio] live catalog refresh failed: " + ex.Message);
                }
            });
        }
    }
}
