/*
 * Backs a leaderboard screen with a podium, a standings list and a pilot profile view. LoadAsync
 * records the signed-in user and calls RefreshAsync, which fetches the leaderboard, rejects any
 * response that breaks the expected ranking contract, loads airlines and builds sorted entry view
 * models. It then fetches each pilot's profile for a completed-flight count and finally fills
 * Entries, the podium, Standings and the current-user entry. Profile views come from
 * ShowProfileAsync or ShowProfileForUsernameAsync. Loads and profile lookups each have their own
 * cancellation source, and starting one cancels the previous so late results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

public sealed class LeaderboardViewModel : ViewModelBase, IDisposable
{
    private readonly ICareerAuthorityService _careerAuthority;
    private readonly IAirlineService _airlineService;
    private readonly IFlightService _flightService;
    private readonly AsyncRelayCommand _refreshCommand;
    /// <summary>
    /// Replaced on every refresh. The previous source is cancelled first, so an older refresh stops
    /// updating state once a newer one starts.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Shared by both profile paths and CloseProfile, so only one profile lookup is live at a time.
    /// It is null after CloseProfile or Dispose.
    /// </summary>
    private CancellationTokenSource? _profileCts;
    private double? _developmentCurrentUserAverageGradePercent;
    private bool _isLoading;
    /// <summary>
    /// Empty means no signed-in user. The refresh command is then disabled and RefreshAsync returns
    /// without fetching.
    /// </summary>
    private string _userId = string.Empty;
    private string _currentUsername = string.Empty;
    private string _errorMessage = string.Empty;
    private string _profileNotice = string.Empty;
    private int _totalPilots;
    /// <summary>
    /// Clamped to zero or more in LoadAsync. Only entries flagged as the current user receive it;
    /// every other entry gets 0.
    /// </summary>
    private int _currentUserMemberNumber;
    private string _currentUserMemberCohort = string.Empty;
    private LeaderboardEntryViewModel? _firstPlace;
    private LeaderboardEntryViewModel? _secondPlace;
    private LeaderboardEntryViewModel? _thirdPlace;
    private LeaderboardEntryViewModel? _currentUserEntry;
    private LeaderboardEntryViewModel? _selectedProfile;

    public LeaderboardViewModel(
        ICareerAuthorityService careerAuthority,
        IAirlineService airlineService,
        IFlightService flightService)
    {
        _careerAuthority = careerAuthority;
        _airlineService = airlineService;
        _flightService = flightService;
        // CanExecute reads IsLoading and _userId, so the IsLoading setter and LoadAsync both call
        // RaiseCanExecuteChanged when these change.
        _refreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsLoading && !string.IsNullOrWhiteSpace(_userId));
        RefreshCommand = _refreshCommand;
        ViewProfileCommand = new AsyncRelayCommand<LeaderboardEntryViewModel>(ShowProfileAsync, entry => entry is not null);
        BackToLeaderboardCommand = new RelayCommand(CloseProfile);
    }

    public ObservableCollection<LeaderboardEntryViewModel> Entries { get; } = [];
    public ObservableCollection<LeaderboardEntryViewModel> Standings { get; } = [];
    public ICommand RefreshCommand { get; }
    /// <summary>
    /// Raised after each successful refresh with the user id and that user's place. The place is 0
    /// when the user is neither in the returned entries nor in leaderboard.CurrentUser.
    /// </summary>
    public event Action<string, int>? StandingsLoaded;
    public ICommand ViewProfileCommand { get; }
    public ICommand BackToLeaderboardCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Returns early when the value is unchanged, so the command and the derived flags are
            // only re-notified on a real change.
            if (!SetProperty(ref _isLoading, value)) return;
            _refreshCommand.RaiseCanExecuteChanged();
            NotifyState();
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (!SetProperty(ref _errorMessage, value)) return;
            NotifyState();
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    /// <summary>
    /// Changes to Entries do not raise PropertyChanged on this view model, so RefreshAsync raises
    /// HasEntries and ShowEmptyState by hand after refilling it.
    /// </summary>
    public bool HasEntries => Entries.Count > 0;
    public bool ShowEmptyState => !IsLoading && !HasError && !HasEntries;
    public bool HasFirstPlace => FirstPlace is not null;
    public bool HasSecondPlace => SecondPlace is not null;
    public bool HasThirdPlace => ThirdPlace is not null;
    /// <summary>
    /// True only when there is a current-user entry that is on neither the podium nor Standings.
    /// Since those two together cover every loaded entry, this happens when the entry was built
    /// from leaderboard.CurrentUser instead.
    /// </summary>
    public bool ShowCurrentUserTail =>
        CurrentUserEntry is not null
        && !new[] { FirstPlace, SecondPlace, ThirdPlace }.Any(entry => entry?.IsCurrentUser == true)
        && Standings.All(entry => !entry.IsCurrentUser);
    public int TotalPilots
    {
        get => _totalPilots;
        private set => SetProperty(ref _totalPilots, value);
    }
    public LeaderboardEntryViewModel? FirstPlace
    {
        get => _firstPlace;
        private set
        {
            if (SetProperty(ref _firstPlace, value))
                OnPropertyChanged(nameof(HasFirstPlace));
        }
    }
    public LeaderboardEntryViewModel? SecondPlace
    {
        get => _secondPlace;
        private set
        {
            if (SetProperty(ref _secondPlace, value))
                OnPropertyChanged(nameof(HasSecondPlace));
        }
    }
    public LeaderboardEntryViewModel? ThirdPlace
    {
        get => _thirdPlace;
        private set
        {
            if (SetProperty(ref _thirdPlace, value))
                OnPropertyChanged(nameof(HasThirdPlace));
        }
    }
    public LeaderboardEntryViewModel? CurrentUserEntry
    {
        get => _currentUserEntry;
        private set
        {
            if (!SetProperty(ref _currentUserEntry, value)) return;
            OnPropertyChanged(nameof(YourPlaceSummary));
            OnPropertyChanged(nameof(ShowCurrentUserTail));
        }
    }
    /// <summary>
    /// N0 formats with the current culture's group separator, so place 1234 reads as "#1,234" under
    /// en-US, followed by the activity time.
    /// </summary>
    public string YourPlaceSummary => CurrentUserEntry is null ? "Unranked" : $"#{CurrentUserEntry.Place:N0}  ·  {CurrentUserEntry.ActivityTimeDisplay}";
    public LeaderboardEntryViewModel? SelectedProfile
    {
        get => _selectedProfile;
        private set
        {
            if (!SetProperty(ref _selectedProfile, value)) return;
            OnPropertyChanged(nameof(IsProfileVisible));
        }
    }
    public bool IsProfileVisible => SelectedProfile is not null;

    public string ProfileNotice
    {
        get => _profileNotice;
        private set
        {
            if (!SetProperty(ref _profileNotice, value)) return;
            OnPropertyChanged(nameof(HasProfileNotice));
        }
    }

    public bool HasProfileNotice => !string.IsNullOrWhiteSpace(ProfileNotice);

    /// <summary>
    /// Reloads the whole leaderboard first, which also closes any open profile. It then looks the
    /// username up case-insensitively in Entries, then in CurrentUserEntry. If neither matches, it
    /// fetches the profile directly.
    /// </summary>
    public async Task ShowProfileForUsernameAsync(User? user, string username)
    {
        var trimmed = (username ?? string.Empty).Trim();
        await LoadAsync(user);
        // With a blank username or no signed-in user, the call ends after the reload with the
        // leaderboard showing.
        if (trimmed.Length == 0 || string.IsNullOrWhiteSpace(_userId)) return;

        var cached = Entries.FirstOrDefault(entry =>
            string.Equals(entry.Username, trimmed, StringComparison.OrdinalIgnoreCase));
        if (cached is null
            && CurrentUserEntry is not null
            && string.Equals(CurrentUserEntry.Username, trimmed, StringComparison.OrdinalIgnoreCase))
            cached = CurrentUserEntry;

        if (cached is not null)
        {
            await ShowProfileAsync(cached);
            return;
        }

        // Cancels any profile lookup still running, so its result cannot overwrite the one
        // requested here.
        _profileCts?.Cancel();
        _profileCts?.Dispose();
        _profileCts = new CancellationTokenSource();
        var ct = _profileCts.Token;
        try
        {
            var profile = await _careerAuthority.GetLeaderboardProfileAsync(_userId, trimmed, ct);
            ct.ThrowIfCancellationRequested();
            // Uses a case-insensitive match because the typed username may differ in case.
            // ShowProfileAsync compares with an ordinal match against the stored entry instead.
            if (profile is null || profile.SchemaVersion != 2
                || !string.Equals(profile.Username, trimmed, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The profile service returned an unsupported contract.");

            var airlines = await _airlineService.GetAllAirlinesAsync();
            ct.ThrowIfCancellationRequested();
            ApplyDevelopmentCurrentUserAverage(profile);
            // Builds an entry from the profile alone, because this pilot was not in the loaded
            // list.
            var entry = CreateEntryFromProfile(profile, airlines);
            entry.ApplyPublicProfile(profile, airlines);
            ProfileNotice = string.Empty;
            SelectedProfile = entry;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch
        {
            // A null profile, a contract mismatch or a service failure all show this same notice.
            // SelectedProfile stays as LoadAsync left it, which is null.
            ProfileNotice =
                $"{trimmed} has no public profile yet. Pilots appear here after their first server-qualified flight.";
        }
    }

    public async Task LoadAsync(User? user)
    {
        // Every call overwrites the identity fields. With a null user they become empty, and
        // RefreshAsync then returns early, leaving the previous lists in place.
        _userId = user?.Id?.Trim() ?? string.Empty;
        _currentUsername = user?.Username?.Trim() ?? string.Empty;
        _currentUserMemberNumber = Math.Max(0, user?.MemberNumber ?? 0);
        _currentUserMemberCohort = user?.MemberCohort ?? string.Empty;
        _developmentCurrentUserAverageGradePercent = null;
        SelectedProfile = null;
        // _userId may have changed, so the refresh command's availability must be re-evaluated.
        _refreshCommand.RaiseCanExecuteChanged();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(_userId)) return;
        // Closes and cancels any profile before reloading, so a late profile result cannot reopen
        // over the refreshed list.
        CloseProfile();
        // When the earlier refresh's finally block sees its token cancelled, it leaves IsLoading
        // alone, so this call now owns the flag.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;
        IsLoading = true;
        ErrorMessage = string.Empty;
        ProfileNotice = string.Empty;

        try
        {
            var leaderboard = await _careerAuthority.GetLeaderboardAsync(_userId, CareerAuthorityService.LeaderboardMaximumPilots, ct);
            ct.ThrowIfCancellationRequested();
            if (leaderboard is null)
                throw new InvalidOperationException("The leaderboard service returned no data.");
            // Any deviation rejects the whole response. For example, HasMore being true or a
            // non-empty NextCursor means the list is paginated and therefore incomplete.
            if (leaderboard.SchemaVersion != 2
                || leaderboard.XpIncluded
                || leaderboard.GradeIncluded
                || leaderboard.CompetitiveEligible
                || !leaderboard.IsComplete
                || leaderboard.HasMore
                || !string.IsNullOrWhiteSpace(leaderboard.NextCursor)
                || !string.Equals(leaderboard.CompetitionLabel, "alpha_activity_no_prizes", StringComparison.Ordinal)
                || !string.Equals(leaderboard.RankingMetric, "server_timed_qualified_seconds", StringComparison.Ordinal))
                throw new InvalidOperationException("The leaderboard service returned an unsupported ranking contract.");

            var airlines = await _airlineService.GetAllAirlinesAsync();
            ct.ThrowIfCancellationRequested();
            // Drops null entries, places below 1 and blank usernames. It then sorts by place, with
            // ties ordered by more server-timed seconds first: two pilots at place 4 with 3600 and
            // 1800 seconds come out in that order.
            var sortedEntries = (leaderboard.Entries ?? [])
                .Where(entry => entry is not null && entry.Place > 0 && !string.IsNullOrWhiteSpace(entry.Username))
                .Select(entry => new LeaderboardEntryViewModel(
                    entry,
                    airlines,
                    currentUserMemberNumber: entry.IsCurrentUser ? _currentUserMemberNumber : 0,
                    currentUserMemberCohort: entry.IsCurrentUser ? _currentUserMemberCohort : string.Empty))
                .OrderBy(entry => entry.Place)
                .ThenByDescending(entry => entry.ServerTimedSeconds)
                .ToList();
            // Counts after filtering, so even a single entry dropped by the filter fails the whole
            // load.
            if (sortedEntries.Count != leaderboard.TotalPilots)
                throw new InvalidOperationException("The leaderboard service did not return every qualified pilot.");

            // Sends one profile request per pilot, awaited in turn. Only the completed-flight
            // count is taken, and only when the schema is 2 and the username matches exactly.
            foreach (var entry in sortedEntries)
            {
                try
                {
                    var profile = await _careerAuthority.GetLeaderboardProfileAsync(_userId, entry.Username, ct);
                    ct.ThrowIfCancellationRequested();
                    if (profile?.SchemaVersion == 2
                        && string.Equals(profile.Username, entry.Username, StringComparison.Ordinal))
                        entry.ApplyCompletedFlightCount(profile.CompletedFlights);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* keep list usable if a profile fails */ }
            }

            // The collections change only after every fetch has succeeded. A cancelled refresh
            // leaves the previous contents untouched.
            Entries.Clear();
            foreach (var entry in sortedEntries) Entries.Add(entry);
            Standings.Clear();
            // Standings holds everyone after the podium, from index 3 on. With fewer than four
            // entries it is empty.
            foreach (var entry in sortedEntries.Skip(3)) Standings.Add(entry);
            FirstPlace = sortedEntries.ElementAtOrDefault(0);
            SecondPlace = sortedEntries.ElementAtOrDefault(1);
            ThirdPlace = sortedEntries.ElementAtOrDefault(2);
            // Prefers the object already in the list, so ShowCurrentUserTail finds it on the
            // podium or in Standings. It builds a separate entry from leaderboard.CurrentUser only
            // when the user is not listed.
            CurrentUserEntry = sortedEntries.FirstOrDefault(entry => entry.IsCurrentUser)
                               ?? (leaderboard.CurrentUser is null
                                   ? null
                                   : new LeaderboardEntryViewModel(
                                       leaderboard.CurrentUser,
                                       airlines,
                                       currentUserMemberNumber: _currentUserMemberNumber,
                                       currentUserMemberCohort: _currentUserMemberCohort));
            TotalPilots = leaderboard.TotalPilots;
            StandingsLoaded?.Invoke(_userId, sortedEntries.FirstOrDefault(entry => entry.IsCurrentUser)?.Place
                ?? leaderboard.CurrentUser?.Place ?? 0);

            OnPropertyChanged(nameof(HasEntries));
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowCurrentUserTail));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any failure, including a contract rejection or a count mismatch, clears every list
            // and podium slot and puts the exception message into ErrorMessage.
            Entries.Clear();
            Standings.Clear();
            FirstPlace = null;
            SecondPlace = null;
            ThirdPlace = null;
            CurrentUserEntry = null;
            TotalPilots = 0;
            ErrorMessage = $"Leaderboard couldn't be loaded. {ex.Message}";
            OnPropertyChanged(nameof(HasEntries));
        }
        finally
        {
            // A cancelled refresh has been superseded or disposed, so only the refresh that is
            // still current clears the loading flag.
            if (!ct.IsCancellationRequested) IsLoading = false;
        }
    }

    private void NotifyState()
    {
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    /// <summary>
    /// Shows the entry at once, then fetches its profile if it is not yet expanded. On success the
    /// list entry is updated and SelectedProfile is swapped for a fresh entry built from the
    /// profile. On failure the error is recorded on the entry.
    /// </summary>
    private async Task ShowProfileAsync(LeaderboardEntryViewModel? entry)
    {
        if (entry is null) return;
        ProfileNotice = string.Empty;
        SelectedProfile = entry;

        // Expanded entries are shown as they are. Without a user id there is nothing to fetch
        // with.
        if (entry.HasExpandedProfile || string.IsNullOrWhiteSpace(_userId)) return;
        _profileCts?.Cancel();
        _profileCts?.Dispose();
        _profileCts = new CancellationTokenSource();
        var ct = _profileCts.Token;
        entry.BeginProfileLoad();
        try
        {
            var profile = await _careerAuthority.GetLeaderboardProfileAsync(_userId, entry.Username, ct);
            ct.ThrowIfCancellationRequested();
            if (profile is null) throw new InvalidOperationException("Expanded profile data is not available yet.");
            if (profile.SchemaVersion != 2
                || !string.Equals(profile.Username, entry.Username, StringComparison.Ordinal))
                throw new InvalidOperationException("The profile service returned an unsupported contract.");
            var airlines = await _airlineService.GetAllAirlinesAsync();
            ct.ThrowIfCancellationRequested();
            ApplyDevelopmentCurrentUserAverage(profile);
            // Expands the entry held in Entries, so opening it again skips the fetch because
            // HasExpandedProfile is then true.
            entry.ApplyPublicProfile(profile, airlines);

            // The displayed entry is rebuilt from the profile's own fields, such as place and
            // seconds, instead of the list entry's values.
            var updatedProfile = CreateEntryFromProfile(profile, airlines);
            updatedProfile.ApplyPublicProfile(profile, airlines);
            SelectedProfile = updatedProfile;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { entry.FailProfileLoad(ex.Message); }
    }

    /// <summary>
    /// Maps profile fields onto a leaderboard entry record. As in RefreshAsync, member number and
    /// cohort are passed only when the profile belongs to the current user.
    /// </summary>
    private LeaderboardEntryViewModel CreateEntryFromProfile(CareerAuthorityLeaderboardProfile profile, IReadOnlyList<Airline> airlines)
    {
        return new LeaderboardEntryViewModel(
            new CareerAuthorityLeaderboardEntry
            {
                Place = profile.Place,
                Username = profile.Username,
                Level = profile.Level,
                CurrentAirlineId = profile.CurrentAirlineId,
                MemberNumber = profile.MemberNumber,
                MemberCohort = profile.MemberCohort,
                ServerTimedSeconds = profile.ServerTimedSeconds,
                CompletedFlightCount = profile.CompletedFlights,
                QualifiedFlightCount = profile.QualifiedFlightCount,
                IsCurrentUser = profile.IsCurrentUser
            },
            airlines,
            currentUserMemberNumber: profile.IsCurrentUser ? _currentUserMemberNumber : 0,
            currentUserMemberCohort: profile.IsCurrentUser ? _currentUserMemberCohort : string.Empty);
    }

    /// <summary>
    /// Nulls the source after disposing it, so a later call's null-conditional Cancel and Dispose
    /// skip it. Clearing SelectedProfile hides the profile view.
    /// </summary>
    private void CloseProfile()
    {
        _profileCts?.Cancel();
        _profileCts?.Dispose();
        _profileCts = null;
        SelectedProfile = null;
    }

    private void ApplyDevelopmentCurrentUserAverage(CareerAuthorityLeaderboardProfile profile)
    {
    }

    /// <summary>
    /// Cancels both loads, so any await still pending ends through its cancellation handler without
    /// touching state.
    /// </summary>
    public void Dispose()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        _profileCts?.Cancel();
        _profileCts?.Dispose();
        _profileCts = null;
    }
}
