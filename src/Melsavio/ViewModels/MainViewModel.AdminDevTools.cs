/*
 * Backs the debug-only admin blade and the signed-in user state of the main view model. Picker
 * properties turn selected display strings into the static MasteryGlowSettings and
 * MasteryPreviewSettings, and font and shimmer choices are written into application resources.
 * Admin actions capture the current user and session before any await, call the career authority's
 * DevMutateAsync, and then check that the session is still current before touching UI state. The
 * CurrentUser and IsAuthenticated setters raise change notifications for every dependent flag and
 * re-evaluate command CanExecute, and many dev entry points return early when IsDebugBuild is
 * false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Melsavio.Controls;
using Melsavio.Helpers;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.Views;

namespace Melsavio.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// RefreshDevAccessState casts both of these commands back to their relay types, so their
        /// enabled state is re-evaluated whenever the user or debug access changes.
        /// </summary>
        public ICommand SetDashboardSkinCommand { get; }
        public ICommand ToggleSidebarNavigationCommand { get; }
        /// <summary>
        /// Maps the picker text to a minimum glow tier. Any string not listed, such as "Bronze+" or
        /// null, falls through to Bronze, while "Off" maps to None. In a non-debug build the
        /// backing field still updates, but the global setting is left alone.
        /// </summary>
        public string SelectedMasteryGlowOption
        {
            get => _selectedMasteryGlowOption;
            set
            {
                // SetProperty returns false when the value is unchanged, so picking the same
                // option again does not rewrite the global glow setting.
                if (!SetProperty(ref _selectedMasteryGlowOption, value)) return;
                if (!IsDebugBuild) return;
                MasteryGlowSettings.MinimumGlowTier = value switch
                {
                    "Silver+" => MasteryBadgeTier.Silver,
                    "Gold+" => MasteryBadgeTier.Gold,
                    "Platinum+" => MasteryBadgeTier.Platinum,
                    "Master only" => MasteryBadgeTier.Master,
                    "Off" => MasteryBadgeTier.None,
                    _ => MasteryBadgeTier.Bronze
                };
            }
        }
        /// <summary>
        /// Only the exact text "Pulse outside" selects PulseOutside. Every other string, null
        /// included, selects Beam.
        /// </summary>
        public string SelectedMasteryGlowStyle
        {
            get => _selectedMasteryGlowStyle;
            set
            {
                if (!SetProperty(ref _selectedMasteryGlowStyle, value)) return;
                if (!IsDebugBuild) return;
                MasteryGlowSettings.Style = value == "Pulse outside"
                    ? MasteryGlowStyle.PulseOutside
                    : MasteryGlowStyle.Beam;
            }
        }
        /// <summary>
        /// The badge and tier pickers both feed ApplyMasteryPreviewSettings, which reads both
        /// properties, so changing either one re-sends the full badge and tier pair.
        /// </summary>
        public string SelectedMasteryPreviewBadge
        {
            get => _selectedMasteryPreviewBadge;
            set
            {
                if (!SetProperty(ref _selectedMasteryPreviewBadge, value)) return;
                if (!IsDebugBuild) return;
                ApplyMasteryPreviewSettings();
            }
        }
        public string SelectedMasteryPreviewTier
        {
            get => _selectedMasteryPreviewTier;
            set
            {
                if (!SetProperty(ref _selectedMasteryPreviewTier, value)) return;
                if (!IsDebugBuild) return;
                ApplyMasteryPreviewSettings();
            }
        }
        /// <summary>
        /// Rebuilds the label-to-id map and the visible option list. "No override" comes first with
        /// an empty id, then each airline with a non-blank id, with current airlines before
        /// historic ones (false sorts before true) and names compared case-insensitively. Three
        /// fixed archive entries follow, and any environment override is applied at the end.
        /// </summary>
        private async Task LoadMasteryPreviewBadgesAsync()
        {
            if (!IsDebugBuild) return;

            try
            {
                // The dictionary and the option list are cleared together because
                // AddMasteryPreviewBadge uses the dictionary alone to reject duplicate labels, and
                // the two must stay in step.
                _masteryPreviewBadgeIds.Clear();
                MasteryPreviewBadgeOptions.Clear();
                AddMasteryPreviewBadge("No override", string.Empty);

                var airlines = await _airlineService.GetAllAirlinesAsync();
                foreach (var airline in airlines
                             .Where(a => !string.IsNullOrWhiteSpace(a.Id))
                             .OrderBy(a => a.IsHistoricArchive)
                             .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // The kind suffix makes the label differ when a current airline and a historic
                    // airline share a name, so both survive the duplicate-label check.
                    var kind = airline.IsHistoricArchive ? "historic airline badge" : "airline badge";
                    AddMasteryPreviewBadge($"{airline.Name}: {kind}", airline.Id);
                }

                AddMasteryPreviewBadge("Concorde Archive: historic mastery", "archive_concorde");
                AddMasteryPreviewBadge("Pan Am Archive: historic mastery", "archive_pan_am_clipper");
                AddMasteryPreviewBadge("TWA Archive: historic mastery", "archive_twa_jet_age");

                // The override runs only after the whole list exists, because it looks up labels
                // in _masteryPreviewBadgeIds.
                ApplyMasteryPreviewEnvironmentOverride();
            }
            catch
            {
                // A failure part-way through keeps whatever entries were already added. The
                // fallback entry is added only when the list ended up completely empty.
                if (MasteryPreviewBadgeOptions.Count == 0)
                    AddMasteryPreviewBadge("No override", string.Empty);
            }
        }

        /// <summary>
        /// Entries are keyed by label, and the first id stored for a label wins. For example, a
        /// second non-historic airline also named "Delta" produces the same label and is dropped
        /// from both the map and the list.
        /// </summary>
        private void AddMasteryPreviewBadge(string label, string badgeId)
        {
            if (_masteryPreviewBadgeIds.ContainsKey(label)) return;
            _masteryPreviewBadgeIds[label] = badgeId;
            MasteryPreviewBadgeOptions.Add(label);
        }

        /// <summary>
        /// Selects a preview badge from environment variables at load time. A blank badge id, or an
        /// id that matches no entry, resets the selection to "No override". Otherwise the tier is
        /// applied first and the badge second.
        /// </summary>
        private void ApplyMasteryPreviewEnvironmentOverride()
        {
            var badgeId = Environment.GetEnvironmentVariable("MELSAVIO_MASTERY_PREVIEW_BADGE_ID");
            if (string.IsNullOrWhiteSpace(badgeId))
            {
                SelectedMasteryPreviewBadge = "No override";
                return;
            }

            // The id is trimmed and compared case-insensitively, so " ARCHIVE_TWA_JET_AGE " finds
            // the TWA archive label. When nothing matches, FirstOrDefault returns a default pair
            // whose Key is null, and the blank check below catches that.
            var label = _masteryPreviewBadgeIds
                .FirstOrDefault(kvp => string.Equals(kvp.Value, badgeId.Trim(), StringComparison.OrdinalIgnoreCase))
                .Key;
            if (string.IsNullOrWhiteSpace(label))
            {
                SelectedMasteryPreviewBadge = "No override";
                return;
            }

            var requestedTier = Environment.GetEnvironmentVariable("MELSAVIO_MASTERY_PREVIEW_TIER");
            // The tier text is matched case-sensitively, so "gold" or an unset variable becomes
            // Bronze. The tier is set before the badge so that the badge setter applies the
            // requested tier and not the previous one.
            SelectedMasteryPreviewTier = requestedTier switch
            {
                "Bronze" => "Bronze",
                "Silver" => "Silver",
                "Gold" => "Gold",
                "Platinum" => "Platinum",
                "Master" => "Master",
                _ => "Bronze"
            };
            SelectedMasteryPreviewBadge = label;
            // This call covers the case where the label was already selected: the setter then
            // returns early on an unchanged value and would not apply the settings itself.
            ApplyMasteryPreviewSettings();
        }

        /// <summary>
        /// A label missing from the map gives an empty badge id, and any tier text other than the
        /// four listed maps to Bronze.
        /// </summary>
        private void ApplyMasteryPreviewSettings()
        {
            var badgeId = _masteryPreviewBadgeIds.TryGetValue(SelectedMasteryPreviewBadge, out var selected)
                ? selected
                : string.Empty;
            var tier = SelectedMasteryPreviewTier switch
            {
                "Silver" => MasteryBadgeTier.Silver,
                "Gold" => MasteryBadgeTier.Gold,
                "Platinum" => MasteryBadgeTier.Platinum,
                "Master" => MasteryBadgeTier.Master,
                _ => MasteryBadgeTier.Bronze
            };
            MasteryPreviewSettings.SetPreview(badgeId, tier);
        }

        /// <summary>
        /// Only "Jakarta" selects Plus Jakarta Sans; every other non-empty mode selects Manrope.
        /// FontMode is stored even when no Application instance exists, in which case the resource
        /// is not replaced.
        /// </summary>
        private void SetFontMode(string? mode)
        {
            if (!IsDebugBuild) return;
            if (string.IsNullOrEmpty(mode)) return;
            FontMode = mode;
            var app = Application.Current;
            if (app == null) return;
            var resource = mode == "Jakarta"
                ? "avares://Melsavio/fonts/#Plus Jakarta Sans"
                : "avares://Melsavio/fonts/#Manrope";
            // Replacing the app-level AppFontFamily resource changes the font for everything that
            // looks up that key.
            app.Resources["AppFontFamily"] = new FontFamily(resource);
        }

        /// <summary>
        /// Follows the same pattern as SetFontMode: it stores the name, then writes the matching
        /// enum into the app resources. Unrecognised names map to Pixels.
        /// </summary>
        private void SetShimmerMode(string? mode)
        {
            if (!IsDebugBuild) return;
            if (string.IsNullOrEmpty(mode)) return;
            ShimmerModeName = mode;
            var app = Application.Current;
            if (app == null) return;
            var m = mode switch
            {
                "Fume" => ShimmerMode.Fume,
                "Slipstream" => ShimmerMode.Slipstream,
                "Afterburner" => ShimmerMode.Afterburner,
                _ => ShimmerMode.Pixels
            };
            app.Resources["ShimmerMode"] = m;
        }

        /// <summary>
        /// Shows the promotion overlay for a level name without changing the career. Parsing is
        /// case-sensitive, and a name that does not parse does nothing.
        /// </summary>
        private void AdminPreviewPromotion(string? levelName)
        {
            if (!IsDebugBuild) return;
            if (!Enum.TryParse<PilotLevel>(levelName, out var newLevel)) return;
            // Walk back one rung so the transition animates forward.
            var oldLevel = newLevel switch
            {
                PilotLevel.FirstOfficer => PilotLevel.JuniorFirstOfficer,
                PilotLevel.SeniorFirstOfficer => PilotLevel.FirstOfficer,
                PilotLevel.Captain => PilotLevel.SeniorFirstOfficer,
                PilotLevel.Chief => PilotLevel.Captain,
                _ => PilotLevel.JuniorFirstOfficer,
            };
            // While a real milestone is active the preview is skipped, so it never replaces a
            // queued reveal.
            if (_activeMilestone.HasValue) return;
            IsAdminBladeOpen = false;
            _milestonePreviewDestination = null;
            // The placeholder user lets the preview run when no one is signed in.
            var user = CurrentUser ?? new User { Username = "PreviewPilot" };
            // The with expression copies the factory's reveal data and marks it as a preview that
            // follows the reduced-motion preview toggle.
            MilestoneReveal = MilestoneFactory.Promotion(user, oldLevel, newLevel).Data with
            {
                IsPreview = true,
                ReducedMotion = IsMilestonePreviewReducedMotion,
            };
        }

        /// <summary>
        /// The update check runs only when the panel opens, not when it closes.
        /// </summary>
        private async Task ToggleUpdatePanelAsync()
        {
            IsUpdatePanelOpen = !IsUpdatePanelOpen;
            if (IsUpdatePanelOpen)
                await RefreshUpdatePanelAsync();
        }

        /// <summary>
        /// Checks app updates first and writes any failure to AppUpdateStatus instead of throwing.
        /// If the simulated route toast is active, the route check is skipped so the fake update is
        /// not replaced. Otherwise the route service is checked only when it is available, and the
        /// final text comes from HasAvailableUpdates.
        /// </summary>
        private async Task RefreshUpdatePanelAsync()
        {
            UpdatePanelStatus = "Checking for updates...";
            try
            {
                await _appUpdateService.CheckNowAsync();
                SyncAppUpdateState();
            }
            catch (Exception ex)
            {
                AppUpdateStatus = $"App update check failed: {ex.Message}";
            }

            if (_isRouteUpdatePreviewToast)
            {
                UpdatePanelStatus = "Updates are ready to install.";
                return;
            }

            if (_routeUpdateService.IsAvailable)
            {
                try
                {
                    await _routeUpdateService.CheckNowAsync();
                }
                catch (Exception ex)
                {
                    RouteUpdateStatus = $"Route update check failed: {ex.Message}";
                }
            }

            UpdatePanelStatus = HasAvailableUpdates
                ? "Updates are ready to install."
                : "Melsavio is up to date.";
        }

        /// <summary>
        /// Prefers a real pending route update after a live check. It falls back to the simulated
        /// toast when the service is unavailable, when no update is pending, or when the check
        /// throws; in the last case the error text is appended.
        /// </summary>
        private async Task TriggerRouteUpdateToastAsync()
        {
            if (!IsDebugBuild) return;
            RouteUpdateDevStatus = "Checking latest admin route update...";
            try
            {
                if (_routeUpdateService.IsAvailable)
                {
                    await _routeUpdateService.CheckNowAsync();
                    var update = _routeUpdateService.PendingUpdate;
                    if (update != null)
                    {
                        // Clearing the preview flag lets RefreshUpdatePanelAsync run real route
                        // checks again for this update.
                        _isRouteUpdatePreviewToast = false;
                        PendingRouteUpdate = update;
                        RouteUpdateStatus = string.Empty;
                        IsAdminBladeOpen = false;
                        RouteUpdateDevStatus = $"Showing route update {update.Version}.";
                        return;
                    }
                }

                ShowRouteUpdatePreviewToast();
            }
            catch (Exception ex)
            {
                ShowRouteUpdatePreviewToast($"Live check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a route update that has no package attached. The version is "dev-preview-"
        /// followed by a 14-digit UTC timestamp, and the counts add up to TotalDiffs (128 + 42 + 7
        /// = 177). Setting _isRouteUpdatePreviewToast makes the update panel report this fake
        /// update as ready.
        /// </summary>
        private void ShowRouteUpdatePreviewToast(string? reason = null)
        {
            if (!IsDebugBuild) return;

            _isRouteUpdatePreviewToast = true;
            PendingRouteUpdate = new RouteCatalogUpdate
            {
                Version = $"dev-preview-{DateTime.UtcNow:yyyyMMddHHmmss}",
                Summary = "Preview notification for the route update UI. No route package is attached.",
                AddedRoutes = 128,
                ChangedRoutes = 42,
                RemovedRoutes = 7,
                TotalDiffs = 177,
                PublishedAtUtc = DateTime.UtcNow.ToString("o")
            };
            RouteUpdateStatus = string.Empty;
            IsAdminBladeOpen = false;
            RouteUpdateDevStatus = reason == null
                ? "Showing route update preview toast."
                : $"Showing route update preview toast. {reason}";
        }

        private void ShowAppUpdatePreview()
        {
            if (!IsDebugBuild) return;
            // The current version falls back from the service to AppVersionInfo and then to the
            // literal "current". The simulated package is stored in _appUpdatePreview before
            // RefreshAvailableAppUpdates runs.
            _appUpdatePreview = new AppPackageUpdate
            {
                Version = "99.0.0-preview",
                CurrentVersion = _appUpdateService.CurrentVersion ?? AppVersionInfo.Current ?? "current",
                SizeLabel = "300 MB",
                Summary = "Visual preview only. No package will be downloaded or installed.",
                IsReadyToRestart = true,
            };
            AppUpdateStatus = "Preview only — selecting the action clears this simulated update.";
            IsUpdateReadyBannerVisible = true;
            RefreshAvailableAppUpdates();
            UpdatePanelStatus = "Previewing an available app update.";
            IsAdminBladeOpen = false;
            // Closes the admin blade and opens the update panel so the simulated update is visible
            // right away.
            IsUpdatePanelOpen = true;
            AppUpdateDevStatus = "Showing the app update in the bottom-left Update panel. The top banner is intentionally hidden while signed in.";
        }

        /// <summary>
        /// Loads every airline once, sorted by star rating from highest to lowest and then by name
        /// without regard to case. On failure the error goes to stderr and the previous roster
        /// stays as it was.
        /// </summary>
        private async Task LoadAdminAirlinesAsync()
        {
            // Typeahead filtering happens in RefilterAdminAirlines.
            try
            {
                var all = await _airlineService.GetAllAirlinesAsync();
                // Stash the full sorted list so the typeahead search box can
                // refilter without re-fetching.
                _allAirlinesSorted = all
                    .OrderByDescending(a => (int)a.StarRating)
                    .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The refilter is marshalled to the UI thread because it clears and refills the
                // AdminAirlines collection.
                await Dispatcher.UIThread.InvokeAsync(RefilterAdminAirlines);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Melsavio] admin airline load failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Re-apply the admin-blade search filter against the cached sorted
        /// roster. Keeps the cached list pristine so fast typing doesn't
        /// lose rows when the filter shrinks and grows again.
        /// </summary>
        private void RefilterAdminAirlines()
        {
            // A null or whitespace-only filter shows every airline. Otherwise the match is a
            // case-insensitive substring of the name, so "air" matches any name containing "Air".
            var query = _adminAirlineFilter?.Trim() ?? "";
            AdminAirlines.Clear();
            foreach (var airline in _allAirlinesSorted)
            {
                if (query.Length == 0 ||
                    airline.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    AdminAirlines.Add(airline);
                }
            }
        }

        // ---------- Admin-blade DEV tools (Debug builds only) ----------

        private async Task AdminSetMyAirlineAsync()
        {
            // The user and session are captured once here. Each later step checks
            // IsAuthenticatedUserOperationCurrent, so a sign-out or account switch partway through
            // does not apply results to a different session. Order: cancel any active flight,
            // mutate the employer, clear the flying-airline choice, apply the result, then refresh
            // the UI.
            if (!IsDebugBuild || SelectedAdminAirline == null || !TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;
            try
            {
                // The employer change is never attempted while a flight is still active. If
                // removal fails, the exception ends the operation and is reported below.
                await CancelActiveFlightForDevAirlineSwitchAsync(operationUser);
                if (!IsAuthenticatedUserOperationCurrent(session, operationUser)) return;
                var airline = SelectedAdminAirline.StableKey;
                var result = await _careerAuthority.DevMutateAsync(
                    operationUser.Id, "set_airline", NewDevOperationId(), airline)
                    ?? throw new InvalidOperationException(
                        "The DEV employer change was not confirmed.");

                // SelectedFlyingAirlineKey is cleared on the captured user before the result is
                // applied, so no airline choice from the previous employer carries over.
                operationUser.SelectedFlyingAirlineKey = null;
                await ApplyDevAuthorityResultAsync(result, operationUser, session);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    string? page;
                    var closedAdmin = false;
                    // The blade flag and the page are read and reset under the session gate.
                    // Property change notifications are raised only after the lock is released.
                    lock (_authenticatedSessionGate)
                    {
                        if (!IsAuthenticatedUserOperationCurrent(session, operationUser)) return;
                        closedAdmin = _isAdminBladeOpen;
                        _isAdminBladeOpen = false;
                        page = _currentPage;
                    }
                    if (closedAdmin) OnPropertyChanged(nameof(IsAdminBladeOpen));
                    OnPropertyChanged(nameof(CurrentUser));
                    // The page captured inside the lock is refreshed, not whatever page may be
                    // current by the time this line runs.
                    RefreshCapturedPage(page, true);
                });
            }
            catch (Exception ex)
            {
                // Failures are reported only to the session that started the operation.
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    DevGrantStatus = $"Employer change failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Removes the user's active flight, if there is one. A flight that matches the map's
        /// active flight by id (case-insensitive) is cancelled through the map, and any other
        /// flight through the flight service. A second lookup then throws if a flight remains, so
        /// the caller's airline change never runs with a flight still active.
        /// </summary>
        private async Task CancelActiveFlightForDevAirlineSwitchAsync(User operationUser)
        {
            var activeFlight = await _flightService.GetActiveFlightAsync(operationUser.Id);
            if (activeFlight == null) return;

            var map = _flightMapViewModel;
            if (map != null &&
                string.Equals(map.ActiveFlight?.Id, activeFlight.Id, StringComparison.OrdinalIgnoreCase))
            {
                // The flight shown on the map is cancelled through the map's own cancellation
                // path so its state is cleared together with the flight.
                if (!await map.CancelActiveFlightForDevAirlineSwitchAsync())
                    throw new InvalidOperationException(
                        "Melsavio could not remove the active flight before changing airlines.");
            }
            else
            {
                await _flightService.CancelFlightAsync(activeFlight.Id, false);
            }

            if (await _flightService.GetActiveFlightAsync(operationUser.Id) != null)
                throw new InvalidOperationException(
                    "The active flight is still present. The airline was not changed.");
        }

        /// <summary>
        /// Asks the career authority for an offer at the selected airline, applies the result, and
        /// converts the returned offer at the user's current level before emailing it. A null
        /// result or a missing offer throws, and the message appears in DevGrantStatus.
        /// </summary>
        private async Task AdminSendOfferAsync()
        {
            if (!IsDebugBuild || SelectedAdminAirline == null || !TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;
            try
            {
                var airline = SelectedAdminAirline.StableKey;
                var result = await _careerAuthority.DevMutateAsync(
                    operationUser.Id, "send_offer", NewDevOperationId(), airline)
                    ?? throw new InvalidOperationException(
                        "The DEV offer was not confirmed.");
                await ApplyDevAuthorityResultAsync(result, operationUser, session);
                var offer = result.Offer?.ToJobOffer(operationUser.CurrentLevel)
                    ?? throw new InvalidOperationException(
                        "The server returned no DEV offer.");

                await _emailService.SendJobOfferEmailAsync(operationUser.Id, offer);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsAuthenticatedUserOperationCurrent(session, operationUser)) IsAdminBladeOpen = false;
                });
            }
            catch (Exception ex)
            {
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    DevGrantStatus = $"Offer creation failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Matches AdminSendOfferAsync step for step, but sends the "send_expired_offer" operation
        /// and uses different failure texts.
        /// </summary>
        private async Task AdminSendExpiredOfferAsync()
        {
            if (!IsDebugBuild || SelectedAdminAirline == null || !TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;
            try
            {
                var airline = SelectedAdminAirline.StableKey;
                var result = await _careerAuthority.DevMutateAsync(
                    operationUser.Id, "send_expired_offer", NewDevOperationId(), airline)
                    ?? throw new InvalidOperationException(
                        "The expired DEV offer was not confirmed.");
                await ApplyDevAuthorityResultAsync(result, operationUser, session);
                var offer = result.Offer?.ToJobOffer(operationUser.CurrentLevel)
                    ?? throw new InvalidOperationException(
                        "The server returned no expired DEV offer.");

                await _emailService.SendJobOfferEmailAsync(operationUser.Id, offer);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsAuthenticatedUserOperationCurrent(session, operationUser)) IsAdminBladeOpen = false;
                });
            }
            catch (Exception ex)
            {
                if (IsAuthenticatedUserOperationCurrent(session, operationUser))
                    DevGrantStatus = $"Expired offer creation failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Errors here go to stderr and not to DevGrantStatus, and this action needs no selected
        /// airline.
        /// </summary>
        private async Task AdminResendWarningAsync()
        {
            if (!IsDebugBuild || !TryCaptureCurrentAuthenticatedCareer(out var operationUser, out var session))
                return;
            try
            {
                // Find a completed flight for the email context.
                // Fetch up to 50 and pick the lowest scoring one.
                var page = await _flightService.GetFlightHistoryAsync(operationUser.Id, 50, 0);
                // Only the first 50 history entries are considered. A null page or no completed
                // graded flight falls back to "your last flight" with no card. Example: grades of
                // 72, 55 and 90 select the 55% flight, and OrderBy keeps history order for ties.
                var worstFlight = page
                    ?.Where(f => f.IsCompleted && f.HasGrade)
                    .OrderBy(f => f.DisplayGradePercent)
                    .FirstOrDefault();
                var flightDesc = worstFlight != null
                    ? $"{worstFlight.RouteDisplay} flight ({worstFlight.CompletedDateDisplay})"
                    : "your last flight";

                // Attach the actual flight card info so the email shows the flight details
                var flightCardInfo = worstFlight != null
                    ? FlightCardInfo.FromFlight(worstFlight)
                    : null;

                await _emailService.SendWarningEmailAsync(
                    operationUser.Id,
                    flightDesc,
                    "an unsafe or incomplete flight",
                    flightCardInfo);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsAuthenticatedUserOperationCurrent(session, operationUser)) IsAdminBladeOpen = false;
                });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[Melsavio] admin resend warning failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Debug-only: show the Junior FO -> First Officer promotion overlay.
        /// </summary>
        public void ShowLevelUpPreview() => AdminPreviewPromotion("FirstOfficer");

        /// <summary>
        /// Queues a promotion milestone only for the signed-in user, and only when the new level is
        /// higher. Level-ups for other user ids, and equal or lower levels, are ignored.
        /// </summary>
        private void OnLeveledUp(object? sender, LevelUpEventArgs e)
        {
            if (!TryCaptureCurrentAuthenticatedCareer(out var user, out var session)) return;
            if (!string.Equals(e.UserId, user.Id, StringComparison.Ordinal)) return;
            if (e.NewLevel <= e.OldLevel) return;
            QueueMilestone(
                MilestoneFactory.Promotion(user, e.OldLevel, e.NewLevel),
                session);
        }

        /// <summary>
        /// Assigning the current user resets WeeklyEvents only when the user id changes. Replacing
        /// the object for the same id keeps the loaded events. Every navigation flag and command
        /// that depends on the user is then re-notified.
        /// </summary>
        public User? CurrentUser
        {
            get => _currentUser;
            set
            {
                var previousUserId = _currentUser?.Id;
                if (!SetProperty(ref _currentUser, value)) return;
                if (!string.Equals(previousUserId, value?.Id, StringComparison.Ordinal))
                    WeeklyEvents = null; // Reset so the panel reloads for new user
                StorePage.SetCurrentUser(value);
                CloseUpdatePanelWhenSidebarUnavailable();
                RefreshDevAccessState();
                OnPropertyChanged(nameof(CanNavigateApp));
                OnPropertyChanged(nameof(CanUseOnlineFeatures));
                OnPropertyChanged(nameof(ShowAuthKitNav));
                OnPropertyChanged(nameof(ShowClassicNav));
                OnPropertyChanged(nameof(ShowSidebarNav));
                OnPropertyChanged(nameof(ShowSidebarPageHeader));
                OnPropertyChanged(nameof(ShowExpandedSidebarNav));
                OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
                (ShowDashboardCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowAirlinesCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                (ShowFlightMapCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowWorldEventsCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowScheduleCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowProfileCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowInboxCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowSettingsCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowStoreCommand as RelayCommand)?.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(JobNetworkingCountDisplay));
                OnPropertyChanged(nameof(ContractGigCountDisplay));
                if (IsContractGigCompletionVisible)
                    RefreshContractGigCompletionInventory();
                // The dashboard view model gets the user directly because it may already be
                // current when the user arrives.
                if (_currentUser != null)
                {
                    // Push the user reference first so it's available when IsActive starts the first data load
                    if (CurrentViewModel is DashboardViewModel dvm)
                        dvm.SetCurrentUser(_currentUser);
                }
            }
        }

        /// <summary>
        /// N0 formatting adds group separators and no decimals, for example 1234 becomes "1,234"
        /// under an en-US culture. A missing user shows "0".
        /// </summary>
        public string JobNetworkingCountDisplay => (CurrentUser?.EmploymentConnections ?? 0).ToString("N0");

        public string ContractGigCountDisplay => (CurrentUser?.TotalContractGigLegs ?? 0).ToString("N0");

        public bool IsAuthenticated
        {
            get => _isAuthenticated;
            set
            {
                // Dependent notifications and the dev access refresh run only on a real change in
                // value.
                if (SetProperty(ref _isAuthenticated, value))
                {
                    CloseUpdatePanelWhenSidebarUnavailable();
                    OnPropertyChanged(nameof(IsNotAuthenticated));
                    OnPropertyChanged(nameof(IsLoggedOutAppUpdateVisible));
                    OnPropertyChanged(nameof(IsAppUpdateReadyBannerPresented));
                    OnPropertyChanged(nameof(AuthPanelTitle));
                    OnPropertyChanged(nameof(AuthPanelSubtitle));
                    OnPropertyChanged(nameof(IsRouteUpdateToastVisible));
                    OnPropertyChanged(nameof(IsPmdgSetupToastVisible));
                    OnPropertyChanged(nameof(ShowAuthKitNav));
                    OnPropertyChanged(nameof(ShowClassicNav));
                    OnPropertyChanged(nameof(ShowSidebarNav));
                    OnPropertyChanged(nameof(ShowSidebarPageHeader));
                    OnPropertyChanged(nameof(ShowExpandedSidebarNav));
                    OnPropertyChanged(nameof(ShowCollapsedSidebarNav));
                    OnPropertyChanged(nameof(IsClassicUpdatePanelOpen));
                    OnPropertyChanged(nameof(IsAuthKitUpdatePanelOpen));
                    RefreshDevAccessState();
                }
            }
        }

        public bool IsNotAuthenticated => !IsAuthenticated;

        /// <summary>
        /// Only this class can change the offline flag. A change re-notifies the online-feature and
        /// leaderboard flags and re-evaluates the store and leaderboard commands.
        /// </summary>
        public bool IsOfflineSession
        {
            get => _isOfflineSession;
            private set
            {
                if (!SetProperty(ref _isOfflineSession, value))
                    return;

                OnPropertyChanged(nameof(CanUseOnlineFeatures));
                OnPropertyChanged(nameof(CanAccessLeaderboard));
                (ShowStoreCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (ShowLeaderboardCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Re-raises IsDebugBuild and leaderboard access, and closes the admin blade when debug
        /// access is off. It then re-evaluates CanExecute on every dev and admin command, so
        /// buttons bound to them update without any user input.
        /// </summary>
        private void RefreshDevAccessState()
        {
            OnPropertyChanged(nameof(IsDebugBuild));
            OnPropertyChanged(nameof(CanAccessLeaderboard));
            if (!IsDebugBuild)
                IsAdminBladeOpen = false;
            (ToggleAdminBladeCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (AdminPreviewPromotionCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (TriggerRouteUpdateToastCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (SetLogoModeCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (SetFontModeCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (SetShimmerModeCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (SetSplitFlapModeCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (SetDashboardSkinCommand as RelayCommand<string>)?.RaiseCanExecuteChanged();
            (ToggleSidebarNavigationCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ShowLeaderboardCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (DevGrantCommand as AsyncRelayCommand<string>)?.RaiseCanExecuteChanged();
            (AdminSetMyAirlineCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AdminSendOfferCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AdminSendExpiredOfferCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AdminResendWarningCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AdminPreviewFtuxCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (AdminSeedMasteryFlightsCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AdminResetFtuxCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (AdminPreviewOnboardingCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (AdminPreviewUsernameSetupCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
}
