/*
 * Drives a three-stage username setup: the user types a name, reviews its normalized form, claims
 * it through the username service, then picks a country that is saved through the pilot profile
 * service. The stage is held in IsConfirming and IsCountryStep, and IsEntryStep is true while
 * neither is set. IsBusy disables all five commands while a claim or save is running. Every Can*
 * value is computed, so each setter re-raises the affected Can* properties and command
 * CanExecuteChanged. Preview mode runs the same validation but skips both service calls, and
 * passing an already-claimed username starts at the country step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Services;
namespace Melsavio.ViewModels;
/// <summary>
/// Claim-a-username form driven by a <see cref="IUsernameService"/>, with live validation.
/// </summary>
public sealed class UsernameSetupViewModel : ViewModelBase {
    private readonly IUsernameService _usernames;
    /// <summary>
    /// Optional; outside preview a null value makes ContinueCountryAsync throw, and the catch there
    /// turns that into a status message.
    /// </summary>
    private readonly IPilotProfileService? _pilotProfiles;
    private string _username = string.Empty;
    /// <summary>
    /// Normalized name captured when review began; a claim is allowed only while its normalized
    /// form still matches the trimmed typed text.
    /// </summary>
    private string _reviewedUsername = string.Empty;
    private string _status = string.Empty;
    private bool _isBusy;
    private bool _isConfirming;
    private bool _isCountryStep;
    private Country? _selectedCountry;
    /// <summary>
    /// Set by the constructor or by a successful claim; the country step refuses to continue
    /// without it and later hands it to PostClaimAsync.
    /// </summary>
    private UsernameProfile? _claimedProfile;
    public IReadOnlyList<Country> Countries { get; } = Country.All;
    public UsernameSetupViewModel(
        IUsernameService usernames,
        IPilotProfileService? pilotProfiles = null,
        bool isPreview = false,
        string? claimedUsername = null) {
        _usernames = usernames;
        _pilotProfiles = pilotProfiles;
        IsPreview = isPreview;
        // The command predicates read computed properties, so they go stale unless
        // RaiseCanExecuteChanged is called whenever an input changes.
        ReviewCommand = new RelayCommand(BeginReview, () => CanReview);
        ClaimCommand = new AsyncRelayCommand(ClaimAsync, () => CanClaim);
        EditCommand = new RelayCommand(EditUsername, () => !IsBusy);
        ContinueCountryCommand = new AsyncRelayCommand(ContinueCountryAsync, () => CanContinueCountry);
        SignOutCommand = new RelayCommand(() => SignOutRequested?.Invoke(this, EventArgs.Empty), () => !IsBusy);
        // Resuming with an existing claim: " Ace " becomes Username "Ace" with NormalizedUsername
        // "ace", and the form opens on the country step without any service call.
        if (!string.IsNullOrWhiteSpace(claimedUsername)) {
            Username = claimedUsername.Trim();
            _claimedProfile = new UsernameProfile {
                Claimed = true,
                Username = Username,
                NormalizedUsername = Username.ToLowerInvariant()
            };
            IsCountryStep = true;
        }
    }
    public string Username {
        get => _username;
        set {
            if (!SetProperty(ref _username, value)) return;
            // Blank text shows no message; otherwise the policy's message appears as the user
            // types and clears once the text passes.
            Status = string.IsNullOrWhiteSpace(value) || UsernamePolicy.TryValidate(value, out _, out var msg) ? string.Empty : msg;
            // Editing during confirmation drops back to entry, so a claim never uses text the user
            // did not review; it is skipped while busy because ClaimAsync assigns Username itself
            // and resets the confirmation afterwards.
            if (!IsBusy && IsConfirming) {
                ReviewedUsername = string.Empty;
                IsConfirming = false;
            }
            OnPropertyChanged(nameof(CanReview));
            OnPropertyChanged(nameof(CanClaim));
            (ReviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClaimCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public string ReviewedUsername {
        get => _reviewedUsername;
        private set {
            if (!SetProperty(ref _reviewedUsername, value)) return;
            OnPropertyChanged(nameof(CanClaim));
            (ClaimCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public bool IsBusy {
        get => _isBusy;
        private set {
            // IsBusy feeds every Can* flag and both button captions, so all of them and all five
            // commands are refreshed.
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(CanReview));
            OnPropertyChanged(nameof(CanClaim));
            OnPropertyChanged(nameof(ClaimButtonText));
            OnPropertyChanged(nameof(CanContinueCountry));
            OnPropertyChanged(nameof(CountryButtonText));
            (ReviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClaimCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (EditCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ContinueCountryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            (SignOutCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public bool IsConfirming {
        get => _isConfirming;
        private set {
            if (!SetProperty(ref _isConfirming, value)) return;
            OnPropertyChanged(nameof(IsEntryStep));
            OnPropertyChanged(nameof(CanReview));
            OnPropertyChanged(nameof(CanClaim));
            (ReviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (ClaimCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public bool IsCountryStep {
        get => _isCountryStep;
        private set {
            if (!SetProperty(ref _isCountryStep, value)) return;
            OnPropertyChanged(nameof(IsEntryStep));
            OnPropertyChanged(nameof(CanContinueCountry));
            (ContinueCountryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    public Country? SelectedCountry {
        get => _selectedCountry;
        set {
            if (!SetProperty(ref _selectedCountry, value)) return;
            Status = string.Empty;
            OnPropertyChanged(nameof(CanContinueCountry));
            (ContinueCountryCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// True only while neither the confirmation nor the country stage is active.
    /// </summary>
    public bool IsEntryStep => !IsConfirming && !IsCountryStep;
    public bool IsPreview { get; }
    public string ExitButtonText => IsPreview ? "Exit preview" : "Sign out";
    public bool CanReview => !IsBusy && !IsConfirming && UsernamePolicy.TryValidate(Username, out _, out _);
    /// <summary>
    /// Trimmed typed text must equal the normalized reviewed name exactly; if the policy changes
    /// the text beyond trimming (case, for instance), the claim stays disabled until the user types
    /// the normalized form.
    /// </summary>
    public bool CanClaim => !IsBusy && IsConfirming && UsernamePolicy.TryValidate(ReviewedUsername, out var normalized, out _) &&
        string.Equals(Username.Trim(), normalized, StringComparison.Ordinal);
    public string ClaimButtonText => IsBusy ? "Saving…" : "Claim & continue";
    public bool CanContinueCountry => !IsBusy && IsCountryStep && SelectedCountry != null;
    public string CountryButtonText => IsBusy ? "Saving…" : "Save country & continue";
    public ICommand ReviewCommand { get; }
    public ICommand ClaimCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand ContinueCountryCommand { get; }
    public ICommand SignOutCommand { get; }
    /// <summary>Called after a claim and country verification, so the host can reveal its gated UI.</summary>
        public Func<UsernameProfile, System.Threading.Tasks.Task>? PostClaimAsync { get; set; }
    /// <summary>Fires when the user asks to leave a still-unclaimed username — the host app should sign the pilot out.</summary>
    public event EventHandler? SignOutRequested;
    private void BeginReview() {
        // The review stores the policy's normalized form, not the raw text, so the confirmation
        // shows what will be claimed.
        if (!UsernamePolicy.TryValidate(Username, out var normalized, out var message)) {
            Status = message;
            return;
        }
        Status = string.Empty;
        ReviewedUsername = normalized;
        IsConfirming = true;
    }
    private void EditUsername() {
        // Rechecked because ICommand.Execute can be called without consulting CanExecute.
        if (IsBusy) return;
        Status = string.Empty;
        ReviewedUsername = string.Empty;
        IsConfirming = false;
    }
    private async System.Threading.Tasks.Task ClaimAsync() {
        if (IsBusy) return;
        // Starts empty because when IsConfirming is false TryValidate never runs and the message
        // would stay unassigned.
        var validationMessage = string.Empty;
        // Repeats the CanClaim test; a failure with no policy message means the text no longer
        // matches the review, so a generic prompt is shown and the form returns to entry.
        if (!IsConfirming || !UsernamePolicy.TryValidate(ReviewedUsername, out var normalized, out validationMessage) ||
            !string.Equals(Username.Trim(), normalized, StringComparison.Ordinal)) {
            Status = string.IsNullOrWhiteSpace(validationMessage)
                ? "Review the exact username before claiming it."
                : validationMessage;
            ReviewedUsername = string.Empty;
            IsConfirming = false;
            return;
        }
        // Set before any await so every command is disabled and a second click cannot start a
        // parallel claim.
        IsBusy = true;
        Status = "Claiming username…";
        try {
            UsernameProfile claimed;
            if (IsPreview) {
                // Exercise the real validation above, but never mutate the pilot's server-backed identity.
                claimed = new UsernameProfile {
                    Claimed = true,
                    Username = normalized,
                    NormalizedUsername = normalized.ToLowerInvariant()
                };
            } else {
                // After 15 seconds the token cancels the call, and the resulting
                // OperationCanceledException gets the timeout message below.
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                claimed = await _usernames.ClaimAsync(normalized, timeout.Token);
            }
            _claimedProfile = claimed;
            // Takes the service's returned spelling; because IsBusy is still true the setter does
            // not reset confirmation, so the next lines do it explicitly.
            Username = claimed.Username;
            ReviewedUsername = string.Empty;
            IsConfirming = false;
            IsCountryStep = true;
            Status = string.Empty;
        } catch (OperationCanceledException) {
            Status = "The username service timed out. Check your connection and try again.";
        } catch (Exception ex) {
            Status = ex.Message;
        } finally {
            // Runs on success and on every failure, so the commands are re-enabled either way.
            IsBusy = false;
        }
    }
    private async System.Threading.Tasks.Task ContinueCountryAsync() {
        // Same conditions as CanContinueCountry, rechecked for direct Execute calls.
        if (IsBusy || !IsCountryStep || SelectedCountry == null) return;
        if (_claimedProfile == null) {
            Status = "Your username could not be confirmed. Sign out and try again.";
            return;
        }
        IsBusy = true;
        Status = "Saving country…";
        try {
            // Returning inside the try still lets finally clear IsBusy; the form stays on the
            // country step.
            if (IsPreview) {
                Status = "Preview only — no username or country was changed.";
                return;
            }
            if (_pilotProfiles == null) {
                throw new InvalidOperationException("Melsavio country verification is not configured.");
            }
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            await _pilotProfiles.SetCountryAsync(SelectedCountry.Code, timeout.Token);
            Status = "Profile ready.";
            // Failures from the host callback also land in Status through the catches, replacing
            // "Profile ready.".
            if (PostClaimAsync != null) await PostClaimAsync(_claimedProfile);
        } catch (OperationCanceledException) {
            Status = "The profile service timed out. Check your connection and try again.";
        } catch (Exception ex) {
            Status = ex.Message;
        } finally {
            IsBusy = false;
        }
    }
}
