/*
 * Runs a first-run walkthrough. A fixed list of pages is stepped through with Next, Back and Skip,
 * and the step index decides which step-specific panels the view shows. Along the way the pilot
 * can save a SimBrief Pilot ID, open external links, preview the boarding announcement, check and
 * enable aircraft integrations, and see live simulator connection status. Simulator, integration
 * and playback events are posted to the Avalonia UI dispatcher and ignored once the model is
 * disposed. Finishing or skipping marks the model done, disposes it, unhooks its events and then
 * raises Completed with whether a roster should be requested.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public partial class FtuxViewModel : ObservableObject, IDisposable
{
    public const string DiscordInviteUrl = "https://discord.gg/exampleinvite";
    public const string SimBriefAccountUrl = "https://dispatch.simbrief.com/account";

    /// <summary>
    /// Built once in the constructor. Its count drives StepCount, IsLastStep and the progress
    /// values, and its order must match the fixed indices used by the step flags below.
    /// </summary>
    private readonly List<FtuxPage> _pages;
    /// <summary>
    /// Set only by Finish. After that, link, preview and navigation commands return without acting.
    /// </summary>
    private bool _done;
    private bool _disposed;
    /// <summary>
    /// Only changes the action label of the final page.
    /// </summary>
    private readonly bool _isReplay;
    private readonly ISimConnectService _simulator;
    private readonly IPmdgIntegrationService _integrations;
    private readonly IAnnouncementService _preview;
    private readonly Action<string> _openUrl;
    private readonly Func<string, Task> _saveSimBriefPilotId;
    private readonly Action _openSimBriefAccount;
    /// <summary>
    /// Last trimmed ID that was loaded or successfully saved. NextAsync compares against it so an
    /// unchanged ID is not saved again.
    /// </summary>
    private string _savedSimBriefId = "";
    /// <summary>
    /// Last combination of simulator fields that was queued to the UI thread. It is used to drop
    /// events that change nothing the page shows.
    /// </summary>
    private string _simulatorSignature = "";

    public event Action<bool>? Completed;
    public string PilotUsername { get; }
    public string AirlineName { get; }
    public string AirlineId { get; }
    public string AirlineLogoCode { get; }
    public int CurrentAirlineCompletedLegs { get; }
    public string RankDisplay { get; }
    public string MemberNumberDisplay { get; }
    public bool HasMemberNumber { get; }
    /// <summary>
    /// Every property derived from the step index is listed here so the view refreshes when the
    /// step changes. A new index-based flag needs adding to this list, or bindings to it will go
    /// stale.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentPage), nameof(IsFirstStep), nameof(IsLastStep), nameof(IsNotLastStep), nameof(ProgressLabel), nameof(ProgressValue), nameof(IsCabinAnnouncementsStep), nameof(IsSimBriefStep), nameof(IsGradingStep), nameof(IsRanksStep), nameof(IsInboxStep), nameof(IsMasteryStep), nameof(IsCareerWalkthrough), nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(IsStep5))]
    private int stepIndex;
    /// <summary>
    /// The clamp keeps the page lookup in range even for an out-of-range index. For example, with
    /// 14 pages an index of 20 shows the page at index 13.
    /// </summary>
    public FtuxPage CurrentPage => _pages[Math.Clamp(StepIndex, 0, _pages.Count - 1)];
    public bool IsFirstStep => StepIndex == 0;
    public bool IsLastStep => StepIndex == _pages.Count - 1;
    public bool IsNotLastStep => !IsLastStep;
    /// <summary>
    /// The numbered flags are one-based names over the zero-based index, so IsStep1 is index 0.
    /// </summary>
    public bool IsStep1 => StepIndex == 0;
    public bool IsStep2 => StepIndex == 1;
    public bool IsStep3 => StepIndex == 2;
    public bool IsStep4 => StepIndex == 3;
    public bool IsStep5 => StepIndex == 4;
    /// <summary>
    /// The SimBrief page is fourth in BuildPages (index 3), and the cabin audio page is fifth
    /// (index 4).
    /// </summary>
    public bool IsSimBriefStep => IsStep4;
    public bool IsCabinAnnouncementsStep => IsStep5;
    /// <summary>
    /// These indices follow BuildPages order: 8 is the debrief, 9 airline applications, 10 Inbox
    /// offers, and 11 badges. Reordering the pages means updating these numbers.
    /// </summary>
    public bool IsGradingStep => StepIndex == 8;
    public bool IsRanksStep => StepIndex == 9;
    public bool IsInboxStep => StepIndex == 10;
    public bool IsMasteryStep => StepIndex == 11;
    /// <summary>
    /// Index 5 onward covers the career pages, starting with the flight rules page.
    /// </summary>
    public bool IsCareerWalkthrough => StepIndex >= 5;
    public ObservableCollection<FtuxIntegrationRow> PmdgIntegrations { get; } = [];
    /// <summary>
    /// Keeps the last enable outcome per family ID, so rows rebuilt by ReadIntegrations still show
    /// it. Failed outcomes are dropped on the next refresh.
    /// </summary>
    private readonly Dictionary<string, PmdgEnableResult> _integrationResults = [];
    [ObservableProperty] private bool isIntegrationBusy;
    [ObservableProperty] private string integrationMessage = "";
    [ObservableProperty] private string actionMessage = "";
    [ObservableProperty] private string audioMessage = "";
    [ObservableProperty] private bool isSimulatorConnected;
    [ObservableProperty] private bool isSavingSimBrief;
    [ObservableProperty] private string connectionTitle = "Waiting for MSFS";
    [ObservableProperty] private string connectionDetail = "You can launch it after setup.";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAircraftTitle))]
    private string aircraftTitle = "";
    [ObservableProperty] private string aircraftStatus = "Load an aircraft to check its live connection.";
    [ObservableProperty]
    private string simBriefPilotId = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSimBriefSetupMessage))]
    private string simBriefSetupMessage = "";
    /// <summary>
    /// These private-set display values are filled once in InitializeWalkthrough and raise no
    /// change notifications.
    /// </summary>
    public IReadOnlyList<FtuxOddsRow> CurrentHiringOdds { get; private set; } = Array.Empty<FtuxOddsRow>();
    public string NextRankDisplay { get; private set; } = "";
    public string NextRankXp { get; private set; } = "";
    public string CurrentXpDisplay { get; private set; } = "";
    public string CompletedFlightsDisplay { get; private set; } = "";
    public string ReputationDisplay { get; private set; } = "";
    /// <summary>
    /// Default sample offer, which InitializeWalkthrough may replace based on the pilot's airline.
    /// </summary>
    public string OfferAirlineName { get; private set; } = "Lufthansa";
    public string OfferLogoCode { get; private set; } = "DLH";
    public IReadOnlyList<MasteryBadgeItem> MasteryMilestones { get; private set; } = Array.Empty<MasteryBadgeItem>();
    public bool HasNextRank { get; private set; }
    public string OfferSubject => OfferAirlineName + ": job offer";
    public string OfferRecipient => "To: " + PilotUsername;
    public string OfferGreeting => "Dear " + PilotUsername + ",";
    public string OfferMessage => "We'd like you to join the flight crew at " + OfferAirlineName + ".\n\nReview the offer in your Inbox and respond within three days. Accepting clears your roster, including any flight in progress. Your next roster is free.";
    public string OfferSignature => OfferAirlineName + " Recruitment";
    public int StepCount => _pages.Count;
    public IReadOnlyList<FtuxPage> Pages => _pages;
    public string ProgressLabel => $"Step {StepIndex + 1} of {StepCount}";
    /// <summary>
    /// For example, index 3 of 14 pages gives (4 / 14) × 100 ≈ 28.6.
    /// </summary>
    public double ProgressValue => (StepIndex + 1.0) / StepCount * 100.0;
    public bool HasAircraftTitle => !string.IsNullOrWhiteSpace(AircraftTitle);
    /// <summary>
    /// Read live from the player and not observable on its own, so Play, Stop and PlaybackChanged
    /// handling raise change notifications for it and PreviewLabel by hand.
    /// </summary>
    public bool IsPreviewPlaying => _preview.PlayingStage != null;
    public double PreviewPositionSeconds => _preview.PlaybackPosition.TotalSeconds;
    public double PreviewDurationSeconds => _preview.PlaybackDuration.TotalSeconds;
    public string PreviewLabel => IsPreviewPlaying ? "Stop preview" : "Play boarding announcement";
    public string AudioChoiceLabel => PaStore.Enabled ? "Cabin audio is on" : "Cabin audio is off";
    [RelayCommand]
    private void OpenSimBriefAccount()
    { if (_done) return; try { _openSimBriefAccount(); } catch { SimBriefSetupMessage = "Couldn't open SimBrief. Visit dispatch.simbrief.com/account."; } }
    /// <summary>
    /// Reads and writes the shared PaStore setting directly, so this toggle changes the audio
    /// setting outside the walkthrough too. Turning it off also stops a running preview.
    /// </summary>
    public bool CabinAnnouncementsEnabled
    {
        get => PaStore.Enabled;
        set
        {
            // Returning early on an unchanged value avoids redundant notifications and an unneeded
            // stop.
            if (PaStore.Enabled == value) return;
            PaStore.Enabled = value;
            OnPropertyChanged(nameof(CabinAnnouncementsEnabled));
            OnPropertyChanged(nameof(AudioChoiceLabel));
            if (!value) StopPreview();
        }
    }
    public bool HasSimBriefSetupMessage => !string.IsNullOrEmpty(SimBriefSetupMessage);
    /// <summary>
    /// Every collaborator is optional. Missing ones fall back to a new announcement service, a
    /// shell-launch URL opener, an in-memory SimBrief saver and an account opener built on the URL
    /// opener. A null simulator or integration service simply disables those panels.
    /// </summary>
    public FtuxViewModel(Melsavio.Models.User user, Melsavio.Models.Airline? airline, Func<string, Task>? saveSimBriefPilotId = null, Action? openSimBriefAccount = null, ISimConnectService? simulator = null, IPmdgIntegrationService? integrations = null, IAnnouncementService? preview = null, Action<string>? openUrl = null, bool isReplay = false)
    {
        _isReplay = isReplay;
        _simulator = simulator;
        _integrations = integrations;
        // The model disposes this player in Dispose, including one passed in by the caller.
        _preview = preview ?? new AnnouncementService();
        _openUrl = openUrl ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        // The fallback saver only assigns the alias on the given user object and completes at
        // once.
        _saveSimBriefPilotId = saveSimBriefPilotId ?? (id => { user.SimBriefAlias = id; return Task.CompletedTask; });
        _openSimBriefAccount = openSimBriefAccount ?? (() => _openUrl(SimBriefAccountUrl));
        SimBriefPilotId = user.SimBriefAlias ?? "";
        // Stored trimmed, so pressing Next with the loaded value, even with surrounding spaces,
        // triggers no save.
        _savedSimBriefId = SimBriefPilotId.Trim();
        PilotUsername = string.IsNullOrWhiteSpace(user.Username) ? "Pilot" : user.Username.Trim();
        RankDisplay = user.CurrentLevel.DisplayName();
        AirlineName = airline?.Name ?? "your airline";
        AirlineId = airline?.StableKey ?? user.CurrentAirlineId ?? "";
        AirlineLogoCode = airline?.LogoCode ?? user.CurrentAirlineId ?? "";
        CurrentAirlineCompletedLegs = PilotCardTheme.CurrentAirlineLegs(user, airline);
        HasMemberNumber = user.MemberNumber > 0;
        MemberNumberDisplay = HasMemberNumber ? $"Member #{user.MemberNumber:N0}" : "";
        // Must run after AirlineId and AirlineLogoCode are set, because the mastery milestones are
        // built from them.
        InitializeWalkthrough(user, airline);
        _pages = BuildPages();
        _preview.PlaybackChanged += OnPreviewChanged;
        if (_simulator is not null)
        {
            _simulator.ConnectionChanged += OnConnectionChanged;
            _simulator.FlightDataReceived += OnFlightDataReceived;
            // Applies the current state synchronously, so the first render shows real status
            // instead of the field defaults.
            ApplySimulatorSnapshot(_simulator.IsConnected, _simulator.CurrentFlightData);
        }
        if (_integrations is not null)
        {
            _integrations.Changed += OnIntegrationsChanged;
            // Reads the service's current list without refreshing. A refresh starts when the
            // aircraft systems step (index 2) is reached.
            ReadIntegrations();
        }
    }
    [RelayCommand]
    private async Task NextAsync()
    {
        // The saving guard stops a second click from starting a parallel save while the first is
        // awaited.
        if (_done || _disposed || IsSavingSimBrief) return;
        // Saves only on the SimBrief step, when the field is not blank and differs from the saved
        // value. A blank field advances without saving, so clearing it leaves the stored ID
        // unchanged.
        if (IsSimBriefStep && !string.IsNullOrWhiteSpace(SimBriefPilotId) && SimBriefPilotId.Trim() != _savedSimBriefId)
        {
            var id = SimBriefPilotId.Trim();
            // Invalid input keeps the pilot on this step with a hint.
            if (!IsValidSimBriefPilotId(id)) { SimBriefSetupMessage = "Enter the 1–7 digit Pilot ID from your SimBrief account."; return; }
            IsSavingSimBrief = true;
            // A failed save also returns without advancing. The finally still clears the saving
            // flag before the return takes effect.
            try { await _saveSimBriefPilotId(id); }
            catch { SimBriefSetupMessage = "Couldn't save your Pilot ID. Please try again."; return; }
            finally { IsSavingSimBrief = false; }
            // The model may have been disposed while the save was awaited, for example if the
            // window closed, so nothing more is touched.
            if (_disposed) return;
            // Writing back the trimmed value fires OnSimBriefPilotIdChanged, which clears any
            // setup message.
            SimBriefPilotId = id; _savedSimBriefId = id;
        }
        // Only the last page finishes with a roster request. Skip finishes without one.
        if (IsLastStep) Finish(true);
        else StepIndex++;
    }
    /// <summary>
    /// Accepts 1 to 7 ASCII digits that are not all zero. For example, "0042" passes, "000" fails
    /// (all zeros), "12345678" fails (too long) and "12a" fails (non-digit).
    /// </summary>
    internal static bool IsValidSimBriefPilotId(string id) => id.Length is >= 1 and <= 7 && id.All(char.IsAsciiDigit) && id.Any(c => c != '0');
    [RelayCommand]
    private void Back() { if (_disposed || _done || IsSavingSimBrief) return; if (StepIndex > 0) StepIndex--; }
    [RelayCommand]
    private void Skip()
    { if (!IsSavingSimBrief) Finish(false); }
    /// <summary>
    /// Order matters: done is set first so re-entry is ignored, then events are unhooked and the
    /// player disposed, and only then are subscribers told. Completed itself is not cleared, so its
    /// handlers still run.
    /// </summary>
    private void Finish(bool requestRoster)
    {
        if (_done) return;
        _done = true;
        Dispose();
        Completed?.Invoke(requestRoster);
    }
    [RelayCommand]
    private void OpenDiscord()
    {
        if (_done) return;
        try
        {
            // A configured feedback URL takes precedence. A blank or missing one falls back to the
            // built-in invite constant.
            var configured = AuthConfig.Load().DiscordFeedbackUrl?.Trim();
            if (string.IsNullOrWhiteSpace(configured)) configured = DiscordInviteUrl;
            // Only absolute https URLs are opened. Anything else, and any failure loading the
            // config, ends in the catch with a fallback message.
            if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException();
            _openUrl(uri.AbsoluteUri);
            ActionMessage = "Discord opened in your browser. Your setup stays here.";
        }
        catch { ActionMessage = "Could not open Discord. Try the Discord button in the app header."; }
    }
    [RelayCommand]
    private void PreviewAudio()
    {
        if (_done) return;
        // The button toggles, so a second press while playing just stops the preview.
        if (IsPreviewPlaying) { StopPreview(); return; }
        // Looks up the file for stage 1, the same stage number passed to Play below.
        var path = PaStore.GetPath(1);
        if (!File.Exists(path)) { AudioMessage = "No boarding announcement is assigned. Choose one in Settings."; return; }
        // The preview player is switched on regardless of the PaStore setting.
        _preview.Enabled = true;
        // Volume has a floor of 0.25. A stored 0.1 plays at 0.25, while 0.6 plays unchanged.
        _preview.Volume = Math.Max(0.25, PaStore.Volume);
        _preview.Play(path, 1);
        // Success is judged by whether the player reports a playing stage right after Play.
        AudioMessage = IsPreviewPlaying ? "" : "Could not play audio. Check your Windows sound output and try again.";
        OnPropertyChanged(nameof(IsPreviewPlaying));
        OnPropertyChanged(nameof(PreviewLabel));
    }
    /// <summary>
    /// Called on every step change, on the toggle, and when cabin audio is turned off. It also
    /// clears any audio error.
    /// </summary>
    internal void StopPreview()
    {
        _preview.Stop();
        AudioMessage = "";
        OnPropertyChanged(nameof(IsPreviewPlaying));
        OnPropertyChanged(nameof(PreviewLabel));
    }
    /// <summary>
    /// Playback events may fire off the UI thread, so work is posted to it. Disposal is rechecked
    /// inside because the post can run after Dispose.
    /// </summary>
    private void OnPreviewChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (_disposed) return;
        OnPropertyChanged(nameof(IsPreviewPlaying));
        OnPropertyChanged(nameof(PreviewLabel));
        // Clears any message once playback has ended.
        if (!IsPreviewPlaying) AudioMessage = "";
    });
    [RelayCommand]
    private async Task RefreshIntegrationsAsync()
    {
        // The busy flag serializes refresh and enable, so only one integration operation runs at a
        // time.
        if (_disposed || IsIntegrationBusy || _integrations is null) return;
        IsIntegrationBusy = true;
        try
        {
            // The refresh runs on the thread pool to keep the UI responsive.
            await Task.Run(_integrations.Refresh);
            if (!_disposed)
            {
                // Drops failed outcomes so a retry does not keep showing an old error, while
                // successful outcomes remain. The keys are copied with ToArray first because
                // removing entries during enumeration would throw.
                foreach (var id in _integrationResults.Where(entry => !entry.Value.Success).Select(entry => entry.Key).ToArray()) _integrationResults.Remove(id);
                ReadIntegrations();
                IntegrationMessage = "";
            }
        }
        catch { if (!_disposed) IntegrationMessage = "Could not check aircraft setup. Try again or open Settings later."; }
        finally { IsIntegrationBusy = false; }
    }
    [RelayCommand]
    private async Task EnablePmdgAsync(string familyId)
    {
        // Acts only for a known family ID whose entry reports CanEnable.
        if (_disposed || IsIntegrationBusy || _integrations is null || !_integrations.Integrations.Any(item => item.FamilyId == familyId && item.CanEnable)) return;
        IsIntegrationBusy = true; IntegrationMessage = "";
        try
        {
            var result = await Task.Run(() => _integrations.Enable(familyId));
            // Stores the outcome whether it succeeded or not, so the row can show its message.
            if (!_disposed) { _integrationResults[familyId] = result; ReadIntegrations(); }
        }
        catch { if (!_disposed) { _integrationResults[familyId] = new PmdgEnableResult(false, "Could not enable this integration. Try again in Settings."); ReadIntegrations(); } }
        finally { IsIntegrationBusy = false; }
    }
    /// <summary>
    /// Rebuilds the whole collection. Every row except the first gets a separator, and each row
    /// gets any stored enable outcome for its family.
    /// </summary>
    private void ReadIntegrations()
    {
        PmdgIntegrations.Clear();
        foreach (var info in _integrations?.Integrations ?? [])
            PmdgIntegrations.Add(new FtuxIntegrationRow(info) { HasSeparator = PmdgIntegrations.Count > 0, SetupResult = _integrationResults.TryGetValue(info.FamilyId, out var result) ? result : null });
    }
    private void OnIntegrationsChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { if (!_disposed) ReadIntegrations(); });
    /// <summary>
    /// Both simulator events funnel into the same deduplicated update.
    /// </summary>
    private void OnConnectionChanged(object? sender, ConnectionEventArgs e) => QueueSimulatorUpdate();
    private void OnFlightDataReceived(object? sender, FlightDataEventArgs e) => QueueSimulatorUpdate();
    /// <summary>
    /// Runs on the event's thread. Only connection state, aircraft title and the two data-source
    /// flags form the signature, so other flight-data changes are dropped here. The posted work
    /// reads fresh values rather than the ones hashed.
    /// </summary>
    private void QueueSimulatorUpdate()
    {
        if (_disposed || _simulator is null) return;
        var connected = _simulator.IsConnected;
        var data = _simulator.CurrentFlightData;
        var signature = $"{connected}|{data?.AircraftTitle}|{data?.AuthenticSwitchesAvailable}|{data?.ProviderMatchedButUnconfirmed}";
        if (_simulatorSignature == signature) return;
        _simulatorSignature = signature;
        Dispatcher.UIThread.Post(() => { if (!_disposed) ApplySimulatorSnapshot(_simulator.IsConnected, _simulator.CurrentFlightData); });
    }
    /// <summary>
    /// Aircraft title and status are shown only when connected and the title is not blank.
    /// Otherwise they reset to their defaults.
    /// </summary>
    internal void ApplySimulatorSnapshot(bool connected, FlightData? data)
    {
        IsSimulatorConnected = connected;
        ConnectionTitle = connected ? "Connected to MSFS" : "Waiting for MSFS";
        ConnectionDetail = connected
            ? "Select Start flight on a roster flight to begin tracking."
            : "You can launch it after setup.";
        AircraftTitle = connected && !string.IsNullOrWhiteSpace(data?.AircraftTitle)
            ? data.AircraftTitle
            : "";
        // Live cockpit data takes precedence over a matched but unconfirmed provider, which in
        // turn takes precedence over plain simulator data.
        AircraftStatus = connected && !string.IsNullOrWhiteSpace(data?.AircraftTitle)
            ? data.AuthenticSwitchesAvailable
                ? "Live cockpit data received"
                : data.ProviderMatchedButUnconfirmed
                    ? "Aircraft recognized. Waiting for cockpit data."
                    : "Using standard simulator data"
            : "Load an aircraft to check its live connection.";
    }
    /// <summary>
    /// The disposed flag makes repeat calls, such as Finish followed by the window's own Dispose,
    /// do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _preview.PlaybackChanged -= OnPreviewChanged;
        _preview.Dispose();
        if (_simulator is not null)
        {
            _simulator.ConnectionChanged -= OnConnectionChanged;
            _simulator.FlightDataReceived -= OnFlightDataReceived;
        }
        if (_integrations is not null) _integrations.Changed -= OnIntegrationsChanged;
    }
    /// <summary>
    /// Builds one row for each star tier from 1 to 5, each using a sample airline that carries only
    /// that rating and the context airline's country code. With networking, the shown odds use the
    /// networking probability while BaseOdds keeps the plain one. A tier is marked realistic up to
    /// the maximum tier allowed for the pilot's rank.
    /// </summary>
    internal static IReadOnlyList<FtuxOddsRow> BuildOddsRows(Melsavio.Models.User user, Melsavio.Models.Airline? contextAirline = null, bool useNetworking = false)
    {
        var maxTier = Melsavio.Models.Airline.MaxStarTierFor(user.CurrentLevel);
        var rows = new List<FtuxOddsRow>();
        for (var stars = 1; stars <= 5; stars++)
        {
            var sample = new Melsavio.Models.Airline { StarRating = (AirlineStarRating)stars, CountryCode = contextAirline?.CountryCode ?? string.Empty };
            var baseProbability = Economy.HireProbability(user, sample);
            var probability = useNetworking ? Economy.NetworkingHireProbability(user, sample) : baseProbability;
            rows.Add(new FtuxOddsRow
            {
                Stars = new string('★', stars),
                Odds = AcceptanceOddsDisplay.Format(probability),
                BaseOdds = AcceptanceOddsDisplay.Format(baseProbability),
                BoostedOdds = AcceptanceOddsDisplay.Format(probability),
                IsRealistic = stars <= maxTier,
                IsSelectedAirlineTier = contextAirline is not null && stars == (int)contextAirline.StarRating,
                ShowsNetworkingComparison = useNetworking,
                BaseProbability = baseProbability,
                Probability = probability
            });
        }
        return rows;
    }
    /// <summary>
    /// The page order is fixed, and the step flags above depend on these positions.
    /// </summary>
    private List<FtuxPage> BuildPages() =>
    [
        new FtuxPage { Title = "Welcome aboard, " + PilotUsername + ".", Body = "Thanks for testing the alpha. Share feedback or get help in Discord.", Action = "Get started" },
        new FtuxPage { Title = "Connect Microsoft Flight Simulator", Body = "Run MSFS on the same PC. SimConnect connects automatically—no FSUIPC or extra setup.", Action = "Continue" },
        new FtuxPage { Title = "Connect your aircraft’s systems", Body = "Fenix A319/A320/A321 and iFly are ready to use. Enable PMDG, then reload the aircraft.", Action = "Continue" },
        new FtuxPage { Title = "Show your SimBrief waypoints", Body = "Add your numeric Pilot ID. Generate a plan in SimBrief; it syncs when you return to Melsavio.", Action = "Continue" },
        new FtuxPage { Title = "Cabin announcements and music", Body = "Announcements follow your flight automatically. Manage your music playlist and announcements in Settings → Audio.", Action = "Continue" },
        new FtuxPage { Title = "Flight rules and deductions", Body = "An airborne pause over five minutes deducts 5 points once per flight. Airborne repositioning in slew limits rewards to recorded flying and excludes the flight from the leaderboard.", Action = "Continue" },
        new FtuxPage { Title = "Time acceleration and pay", Body = "Pay is based on real flight time. Time acceleration does not increase credited time.", Action = "Continue" },
        new FtuxPage { Title = "Finish at the gate", Body = "Land at the scheduled arrival airport and taxi in. Shut down the engines for the deboarding announcement, then select End flight & score when ready.", Action = "Continue" },
        new FtuxPage { Title = "Your flight debrief", Body = "Review each check, any deduction, your overall score, XP and virtual pay.", Action = "Continue" },
        new FtuxPage { Title = "Apply to your next airline", Body = "Apply to any airline from day one. Rank and reputation improve your acceptance odds.", Action = "Continue" },
        new FtuxPage { Title = "Offers arrive in your Inbox", Body = "Job offers expire after three days. You can accept with unfinished flights. Accepting clears your roster and ends any flight in progress. Your next roster is free.", Action = "Continue" },
        new FtuxPage { Title = "Earn each airline’s badges", Body = "Each airline progresses separately. Earn Bronze at 5, Silver at 15, Gold at 40, Platinum at 100 and Master at 250 flights.", Action = "Continue" },
        new FtuxPage { Title = "Explore the Store", Body = "Optional wallet credits, XP boosts, networking retries, contract flights, Pan Am, TWA and Concorde. Flying and rank progression stay free.", Action = "Continue" },
        new FtuxPage { Title = "Your first roster starts here.", Body = "Build your schedule from your airline’s real route network. Rosters are free; replacing an unfinished roster costs a fee.", Action = _isReplay ? "Open dashboard" : "Create a roster" }
    ];
    /// <summary>
    /// Runs once from the constructor and fills the display-only values for the career pages.
    /// </summary>
    private void InitializeWalkthrough(Melsavio.Models.User user, Melsavio.Models.Airline? airline)
    {
        CurrentHiringOdds = BuildOddsRows(user);
        CompletedFlightsDisplay = user.AuthoritativeCompletedFlightCount.ToString("N0");
        ReputationDisplay = user.Reputation.ToString("0");
        // Chief is treated as the top rank, so GetNextLevel is only called below it.
        HasNextRank = user.CurrentLevel != PilotLevel.Chief;
        NextRankDisplay = HasNextRank ? user.GetNextLevel().DisplayName() : "Highest rank";
        NextRankXp = HasNextRank ? $"{Melsavio.Models.User.GetXPRequiredForLevel(user.GetNextLevel()):N0} XP" : "";
        CurrentXpDisplay = $"{user.CurrentXP:N0} XP";
        // A case-insensitive match swaps the sample offer to another airline, so the offer does
        // not come from the pilot's own carrier.
        if (string.Equals(airline?.IcaoCode, "DLH", StringComparison.OrdinalIgnoreCase))
        {
            OfferAirlineName = "Air France";
            OfferLogoCode = "AFR";
        }
        // One milestone per tier for the current airline, using the leg threshold that
        // MasteryBadgeItem defines for each tier.
        MasteryMilestones = new[] { MasteryBadgeTier.Bronze, MasteryBadgeTier.Silver, MasteryBadgeTier.Gold, MasteryBadgeTier.Platinum, MasteryBadgeTier.Master }
            .Select(tier => MasteryBadgeItem.Create(AirlineId, tier.ToString(), "", AirlineLogoCode, MasteryBadgeItem.CompletedLegsForTier(tier)))
            .ToArray();
    }
    /// <summary>
    /// Generated hook after StepIndex changes. Any move stops the preview and clears the action
    /// message.
    /// </summary>
    partial void OnStepIndexChanged(int value)
    {
        StopPreview();
        ActionMessage = "";
        // Reaching the aircraft systems page (index 2) starts a refresh without awaiting it.
        // Failures are turned into a message inside RefreshIntegrationsAsync.
        if (value == 2 && _integrations is not null && !IsIntegrationBusy)
            RefreshIntegrationsCommand.ExecuteAsync(null);
    }
    /// <summary>
    /// Editing the ID clears any validation or save message.
    /// </summary>
    partial void OnSimBriefPilotIdChanged(string value) => SimBriefSetupMessage = "";
}
