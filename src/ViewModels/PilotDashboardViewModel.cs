/*
 * Holds the dashboard's small view models: process-wide glow and preview settings, mastery badge
 * cards, career level rows, inbox messages, ICommand helpers and a sortable route list with a
 * modal variant. Both static settings classes raise Changed only when a value really changes, and
 * the preview slot turns a tier back into a leg count through
 * MasteryBadgeItem.CompletedLegsForTier. A badge card captures the glow threshold when it is built
 * and updates only through ApplyGlowThreshold. Route lists refill their observable collection and
 * then re-sort it with the current key and direction, and the modal adds loading, filtering and
 * visibility on top of that.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Services;
using System.Threading.Tasks;
using System.Linq;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Process-wide glow settings shared by every badge card; Changed is raised with a null sender,
    /// and only when a setter receives a different value.
    /// </summary>
    public static class MasteryGlowSettings
    {
        /// <summary>
        /// Bronze is the lowest earned tier, so by default every earned badge glows.
        /// </summary>
        private static MasteryBadgeTier _minimumGlowTier = MasteryBadgeTier.Bronze;
        private static MasteryGlowStyle _style = MasteryGlowStyle.Beam;

        public static event EventHandler? Changed;

        public static MasteryBadgeTier MinimumGlowTier
        {
            get => _minimumGlowTier;
            set
            {
                // Assigning the current value returns early, so re-applying a saved setting raises
                // no Changed event and causes no redraw.
                if (_minimumGlowTier == value) return;
                _minimumGlowTier = value;
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }

        public static MasteryGlowStyle Style
        {
            get => _style;
            set
            {
                if (_style == value) return;
                _style = value;
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A single global preview slot holding one badge id and one tier; an empty id means no preview
    /// is active.
    /// </summary>
    public static class MasteryPreviewSettings
    {
        private static string _badgeId = string.Empty;
        private static MasteryBadgeTier _tier = MasteryBadgeTier.Bronze;

        public static event EventHandler? Changed;

        /// <summary>
        /// badgeId must not be null because Trim is called on it; the id is stored trimmed so later
        /// comparisons ignore surrounding spaces.
        /// </summary>
        public static void SetPreview(string badgeId, MasteryBadgeTier tier)
        {
            badgeId = badgeId.Trim();
            // The id comparison ignores case, so calling with "abc" after "ABC" and the same tier
            // raises nothing and keeps the stored casing.
            if (string.Equals(_badgeId, badgeId, StringComparison.OrdinalIgnoreCase) && _tier == tier)
                return;
            _badgeId = badgeId;
            _tier = tier;
            Changed?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true only when a preview is set, its tier is not None and its id matches
        /// ignoring case; for example a preview of ("x", Gold) queried with "X" yields
        /// completedLegs 40.
        /// </summary>
        public static bool TryGetOverrideCompletedLegs(string badgeId, out int completedLegs)
        {
            completedLegs = 0;
            if (string.IsNullOrWhiteSpace(_badgeId) || _tier == MasteryBadgeTier.None)
                return false;
            if (!string.Equals(_badgeId, badgeId, StringComparison.OrdinalIgnoreCase))
                return false;
            completedLegs = MasteryBadgeItem.CompletedLegsForTier(_tier);
            // A tier that CompletedLegsForTier does not list maps to 0, so it also counts as no
            // override.
            return completedLegs > 0;
        }
    }

    /// <summary>
    /// A badge card whose values are fixed at creation; only the glow threshold and
    /// IsHistoricUpsell can change afterwards.
    /// </summary>
    public class MasteryBadgeItem : ViewModelBase
    {
        /// <summary>
        /// Must stay in ascending threshold order: TierFor keeps the last threshold reached and
        /// Create takes the first one not yet reached.
        /// </summary>
        private static readonly (MasteryBadgeTier Tier, int Threshold)[] Thresholds =
        {
            (MasteryBadgeTier.Bronze, 5),
            (MasteryBadgeTier.Silver, 15),
            (MasteryBadgeTier.Gold, 40),
            (MasteryBadgeTier.Platinum, 100),
            (MasteryBadgeTier.Master, 250)
        };

        /// <summary>
        /// Captured when the item is constructed; a later change to MasteryGlowSettings reaches
        /// this item only through ApplyGlowThreshold.
        /// </summary>
        private MasteryBadgeTier _glowMinimumTier = MasteryGlowSettings.MinimumGlowTier;

        public string Id { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        public string LogoCode { get; init; } = string.Empty;

        public int CompletedLegs { get; init; }
        public MasteryBadgeTier Tier { get; init; }
        public MasteryBadgeTier NextTier { get; init; }
        public int NextThreshold { get; init; }
        public double ProgressValue { get; init; }
        public bool HasBadge => Tier != MasteryBadgeTier.None;
        public bool IsHistoricUpsell { get; set; }
        public bool HasNextTier => NextThreshold > 0;
        /// <summary>
        /// A minimum of None turns glow off for every tier; otherwise the &gt;= relies on the
        /// numeric order of the MasteryBadgeTier values.
        /// </summary>
        public bool ShouldGlow => HasBadge && _glowMinimumTier != MasteryBadgeTier.None && Tier >= _glowMinimumTier;
        public double BadgeOpacity => HasBadge ? 1.0 : 0.46;
        public string TierLabel => Tier == MasteryBadgeTier.None ? "No badge yet" : Tier.ToString();
        /// <summary>
        /// With 12 legs and a next threshold of 15 this reads "12 / 15 legs"; past the top
        /// threshold only the leg count is shown.
        /// </summary>
        public string ProgressText => HasNextTier ? $"{CompletedLegs:N0} / {NextThreshold:N0} legs" : $"{CompletedLegs:N0} legs";
        /// <summary>
        /// Math.Max keeps the remainder from going negative; 12 legs gives "3 to Silver".
        /// </summary>
        public string RemainingText => HasNextTier ? $"{Math.Max(0, NextThreshold - CompletedLegs):N0} to {NextTier}" : "Mastered";

        // Tier rank for art swapping: 0 unearned, 1 bronze .. 5 master.
        public int TierLevel => Tier switch
        {
            MasteryBadgeTier.Bronze => 1,
            MasteryBadgeTier.Silver => 2,
            MasteryBadgeTier.Gold => 3,
            MasteryBadgeTier.Platinum => 4,
            MasteryBadgeTier.Master => 5,
            _ => 0
        };

        // Tier flare color distinct from the airline accent color.
        public Avalonia.Media.Color BeamColor
        {
            // The colour is parsed again on each read; any tier not listed, including None, gets
            // the slate fallback.
            get => Tier switch
            {
                MasteryBadgeTier.Bronze => Avalonia.Media.Color.Parse("#fb923c"),
                MasteryBadgeTier.Silver => Avalonia.Media.Color.Parse("#d1d8e0"),
                MasteryBadgeTier.Gold => Avalonia.Media.Color.Parse("#facc15"),
                MasteryBadgeTier.Platinum => Avalonia.Media.Color.Parse("#4fc3e8"),
                MasteryBadgeTier.Master => Avalonia.Media.Color.Parse("#9d5cf0"),
                _ => Avalonia.Media.Color.Parse("#64748b")
            };
        }

        // Brighter tier color for the thin, small-badge halo ring.
        public Avalonia.Media.Color BeamHotColor
        {
            // Same mapping as BeamColor with lighter shades, and a separate fallback for unearned
            // or unlisted tiers.
            get => Tier switch
            {
                MasteryBadgeTier.Bronze => Avalonia.Media.Color.Parse("#fed7aa"),
                MasteryBadgeTier.Silver => Avalonia.Media.Color.Parse("#f5f8fb"),
                MasteryBadgeTier.Gold => Avalonia.Media.Color.Parse("#fef08a"),
                MasteryBadgeTier.Platinum => Avalonia.Media.Color.Parse("#cbeafb"),
                MasteryBadgeTier.Master => Avalonia.Media.Color.Parse("#d4b8fb"),
                _ => Avalonia.Media.Color.Parse("#94a3b8")
            };
        }

        /// <summary>
        /// A new brush is built on each read from the tier colour at full opacity.
        /// </summary>
        public Avalonia.Media.IBrush AccentBrush => new Avalonia.Media.SolidColorBrush(BeamColor, 1.0);
        public Avalonia.Media.Color LogoAccentColor => AirlineLogoPalette.GetAccentColor(LogoCode);
        public Avalonia.Media.Color LogoFaceColor => AirlineLogoPalette.GetBadgeFaceColor(LogoCode);

        /// <summary>
        /// Example with 12 legs: TierFor gives Bronze (5 ≤ 12 &lt; 15), the first threshold above
        /// 12 is Silver at 15, and ProgressValue is 12 × 100 / 15 = 80.
        /// </summary>
        public static MasteryBadgeItem Create(string id, string title, string subtitle, string logoCode, int completedLegs)
        {
            var tier = TierFor(completedLegs);
            // When no threshold is above the count (250 or more legs), FirstOrDefault returns a
            // default tuple whose Threshold is 0.
            var next = Thresholds.FirstOrDefault(t => completedLegs < t.Threshold);
            var nextThreshold = next.Threshold;
            // NextTier is set to None explicitly, so nothing depends on which enum value the
            // default tuple holds; ProgressValue is then fixed at 100.
            var nextTier = nextThreshold > 0 ? next.Tier : MasteryBadgeTier.None;
            return new MasteryBadgeItem
            {
                Id = id,
                Title = title,
                Subtitle = subtitle,
                LogoCode = logoCode,
                CompletedLegs = completedLegs,
                Tier = tier,
                NextTier = nextTier,
                NextThreshold = nextThreshold,
                ProgressValue = nextThreshold > 0 ? Math.Min(100, completedLegs * 100.0 / nextThreshold) : 100
            };
        }

        /// <summary>
        /// Repeats the numbers in Thresholds, so changing a threshold means changing both places or
        /// preview overrides land on the wrong tier.
        /// </summary>
        public static int CompletedLegsForTier(MasteryBadgeTier tier) => tier switch
        {
            MasteryBadgeTier.Bronze => 5,
            MasteryBadgeTier.Silver => 15,
            MasteryBadgeTier.Gold => 40,
            MasteryBadgeTier.Platinum => 100,
            MasteryBadgeTier.Master => 250,
            _ => 0
        };

        /// <summary>
        /// Raises a ShouldGlow notification only when the threshold actually changes, so pushing
        /// the same setting to many cards costs nothing.
        /// </summary>
        public void ApplyGlowThreshold(MasteryBadgeTier minimumTier)
        {
            if (_glowMinimumTier == minimumTier) return;
            _glowMinimumTier = minimumTier;
            OnPropertyChanged(nameof(ShouldGlow));
        }

        /// <summary>
        /// Walks every threshold and keeps the last one met; for example 40 legs gives Gold, while
        /// 4, zero or a negative count gives None.
        /// </summary>
        private static MasteryBadgeTier TierFor(int completedLegs)
        {
            var tier = MasteryBadgeTier.None;
            foreach (var item in Thresholds)
            {
                if (completedLegs >= item.Threshold)
                    tier = item.Tier;
            }
            return tier;
        }
    }

    /// <summary>
    /// One row in the career ladder; expansion is either toggled by the row itself or handed to a
    /// callback supplied at construction.
    /// </summary>
    public class LevelRow : ViewModelBase
    {
        private bool _isExpanded;
        private readonly Action<LevelRow>? _expandRequested;

        public string Name { get; init; } = "";
        public string XpDisplay { get; init; } = "";
        public string StarDisplay { get; init; } = "";
        public string CurrentXpDisplay { get; init; } = "";
        public IReadOnlyList<string> DescriptionBullets { get; init; } = Array.Empty<string>();
        public string StatusText { get; init; } = "";

        public LevelRow(Action<LevelRow>? expandRequested = null)
        {
            _expandRequested = expandRequested;
            // When a callback is supplied the row never flips IsExpanded itself; the callback
            // decides what expands.
            ToggleExpandedCommand = new RelayCommand(() =>
            {
                if (_expandRequested != null)
                    _expandRequested(this);
                else
                    IsExpanded = !IsExpanded;
            });
        }

        public double ProgressValue { get; init; }
        public bool IsReached { get; init; }
        public bool IsCurrent { get; init; }
        public bool StatusReached { get; init; }
        public ICommand ToggleExpandedCommand { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        /// <summary>
        /// requiredXp 0 is shown as "Starting rank"; IsExpanded starts equal to isCurrent, so only
        /// the current level opens initially, and "You are here" takes precedence over "Reached".
        /// </summary>
        public static LevelRow Create(PilotLevel level, int tier, int requiredXp, int currentXp, int nextLevelXp, double progressValue, bool reached, bool isCurrent, Action<LevelRow>? expandRequested = null)
        {
            return new LevelRow(expandRequested)
            {
                Name = level.DisplayName(),
                XpDisplay = requiredXp == 0 ? "Starting rank" : $"{requiredXp:N0} XP",
                CurrentXpDisplay = $"{currentXp:N0}/{nextLevelXp:N0} XP",
                StarDisplay = $"Best hiring chances up to {tier}-star airlines",
                DescriptionBullets = GetDescriptionBullets(level, tier),
                ProgressValue = progressValue,
                IsReached = reached,
                IsCurrent = isCurrent,
                IsExpanded = isCurrent,
                StatusText = isCurrent ? "You are here" : (reached ? "Reached" : "Locked"),
                StatusReached = isCurrent || reached,
            };
        }

        /// <summary>
        /// The tier number is filled into most bullets; Chief always names 5-star, and levels not
        /// listed get the two-bullet default.
        /// </summary>
        private static IReadOnlyList<string> GetDescriptionBullets(PilotLevel level, int tier)
        {
            return level switch
            {
                PilotLevel.JuniorFirstOfficer => ["Start airline flying and build your first roster history.", $"Apply to any airline: you'll get hired most easily at {tier}-star airlines to start.", "Earn XP from completed flights, clean operations, and on-time performance."],
                PilotLevel.FirstOfficer => [$"Apply to any airline: best chances up to {tier}-star; bigger airlines are a long shot for now.", "Move into stronger regional opportunities and better pay bands.", "A higher rank and reputation improve your chances everywhere."],
                PilotLevel.SeniorFirstOfficer => [$"Apply to any airline: best chances up to {tier}-star; bigger airlines are a long shot for now.", "Access more competitive medium-haul rosters and career options.", "A higher rank makes your applications stronger."],
                PilotLevel.Captain => [$"Apply to any airline: strong chances up to {tier}-star, and the top tier is within reach.", "Access senior, higher-paying rosters across most operators.", "A strong reputation makes you much more likely to be hired."],
                PilotLevel.Chief => ["Apply to any airline: strong chances everywhere, right up to 5-star.", "Reach the top salary band and flagship airline opportunities.", "Top career rank: with a strong reputation, no airline is out of reach."],
                _ => [$"Apply to any airline: best chances up to {tier}-star.", "Build XP through completed flights and strong performance."],
            };
        }
    }

    /// <summary>
    /// Immutable rank entry; XPDisplay has no thousands separator, so 1500 shows as "1500 XP".
    /// </summary>
    public class CareerRank
    {
        public string Name { get; }
        public int RequiredXP { get; }
        public bool IsCurrent { get; }

        public CareerRank(string name, int requiredXP, bool isCurrent)
        {
            Name = name;
            RequiredXP = requiredXP;
            IsCurrent = isCurrent;
        }

        public string XPDisplay => $"{RequiredXP} XP";
    }

    /// <summary>
    /// An inbox entry whose displayed sender, subject, content and logo can be replaced by an
    /// airline-specific presentation.
    /// </summary>
    public class InboxMessage : ViewModelBase
    {
        private bool _isUnread;
        private string? _offerActionStatus;
        private AirlineMessagePresentation? _airlinePresentation;

        /// <summary>
        /// Each Display value falls back to the raw field when no presentation has been applied or
        /// the presentation's value is null.
        /// </summary>
        public string DisplayFrom => _airlinePresentation?.Sender ?? From;
        public string DisplaySubject => _airlinePresentation?.Subject ?? Subject;
        public string DisplayContent => _airlinePresentation?.Content ?? Content;
        public string SenderLogo => _airlinePresentation?.Logo ?? string.Empty;

        /// <summary>
        /// Rebuilds the presentation from the airline catalog; when == reports the new result equal
        /// to the current one, no notifications fire, and that equality is defined by
        /// AirlineMessagePresentation.
        /// </summary>
        internal void ApplyAirlinePresentation(IReadOnlyList<Airline> catalog, IAirlineLogoService logos)
        {
            var presentation = AirlineMessagePresentation.Create(this, catalog, logos);
            if (presentation == _airlinePresentation) return;
            _airlinePresentation = presentation;
            OnPropertyChanged(nameof(DisplayFrom));
            OnPropertyChanged(nameof(DisplaySubject));
            OnPropertyChanged(nameof(DisplayContent));
            OnPropertyChanged(nameof(SenderLogo));
        }
        public string From { get; }
        public string Subject { get; }
        public DateTime? ReceivedUtc { get; }
        /// <summary>
        /// Computed against the current clock on every read, so bindings only see a new value after
        /// RefreshTime raises its notification.
        /// </summary>
        public string Time => FormatTime(ReceivedUtc, DateTime.UtcNow);
        public string ReceivedDateDisplay => ReceivedUtc?.ToLocalTime().ToString("f") ?? "Date unavailable";

        /// <summary>
        /// Has to be called from outside, for example on a timer, for the relative age text to
        /// advance.
        /// </summary>
        public void RefreshTime()
        {
            OnPropertyChanged(nameof(Time));
        }

        /// <summary>
        /// Examples: 30 seconds gives "Just now", 90 minutes "1h ago", 3 days "3d ago", and 10 days
        /// a date such as "Mar 4", with the year added when it differs from the current local year.
        /// </summary>
        internal static string FormatTime(DateTime? receivedUtc, DateTime nowUtc)
        {
            if (receivedUtc == null) return "Earlier";
            var age = nowUtc - receivedUtc.Value;
            // A timestamp in the future has a negative age and also lands here as "Just now".
            if (age.TotalMinutes < 1) return "Just now";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalDays < 1) return $"{(int)age.TotalHours}h ago";
            if (age.TotalDays < 7) return $"{(int)age.TotalDays}d ago";
            var local = receivedUtc.Value.ToLocalTime();
            return local.ToString(local.Year == nowUtc.ToLocalTime().Year ? "MMM d" : "MMM d, yyyy");
        }
        public string Content { get; }
        public EmailType EmailType { get; }
        public string? OfferId { get; }
        public string? AirlineId { get; }
        public DateTime? OfferExpiresUtc { get; }
        public FlightCardInfo? FlightCard { get; }
        public OfferCardInfo? OfferCard { get; }
        internal string LegacyTime { get; init; } = string.Empty;

        public bool IsUnread
        {
            get => _isUnread;
            set => SetProperty(ref _isUnread, value);
        }

        /// <summary>
        /// The dependent properties are notified only when SetProperty reports a real change.
        /// </summary>
        public string? OfferActionStatus
        {
            get => _offerActionStatus;
            set
            {
                if (SetProperty(ref _offerActionStatus, value))
                {
                    OnPropertyChanged(nameof(IsOfferActioned));
                    OnPropertyChanged(nameof(OfferActionStatusText));
                }
            }
        }

        public bool IsOfferActioned => !string.IsNullOrWhiteSpace(OfferActionStatus);

        /// <summary>
        /// Matches exact lowercase values only; any other non-blank status makes IsOfferActioned
        /// true with empty text.
        /// </summary>
        public string OfferActionStatusText => OfferActionStatus switch
        {
            "accepted" => "Offer accepted",
            "rejected" => "Offer rejected",
            _ => string.Empty
        };

        /// <summary>
        /// The unread flag is written to the field directly, so construction raises no change
        /// notification.
        /// </summary>
        public InboxMessage(string from, string subject, DateTime? receivedUtc, bool isUnread,
            string content = "", EmailType emailType = EmailType.Regular, string? offerId = null, string? airlineId = null,
            FlightCardInfo? flightCard = null, DateTime? offerExpiresUtc = null,
            OfferCardInfo? offerCard = null)
        {
            From = from;
            Subject = subject;
            // ToUniversalTime treats a DateTime of Unspecified kind as local time, so callers
            // should pass UTC or Local values.
            ReceivedUtc = receivedUtc?.ToUniversalTime();
            _isUnread = isUnread;
            Content = content;
            EmailType = emailType;
            OfferId = offerId;
            AirlineId = airlineId;
            FlightCard = flightCard;
            OfferExpiresUtc = offerExpiresUtc;
            OfferCard = offerCard;
        }

        public void MarkAsRead() => IsUnread = false;

        public bool IsJobOffer => EmailType == EmailType.JobOffer;
    }

    /// <summary>
    /// Relay command implementation for MVVM pattern
    /// </summary>
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// Listeners learn of a CanExecute change only when RaiseCanExecuteChanged is called
        /// explicitly.
        /// </summary>
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        /// <summary>
        /// A command built without a predicate is always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The command parameter is cast straight to T, so the bound parameter must be a T, or null
    /// when T is a reference type.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke((T)parameter!) ?? true;

        public void Execute(object? parameter) => _execute((T)parameter!);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Blocks re-entry while the task is running: CanExecute returns false until the awaited
    /// delegate finishes.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        /// <summary>
        /// Execute checks CanExecute again, so a second call made while the first is still running
        /// returns without starting another task.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;

            _isExecuting = true;
            // Raising the event here lets bound controls disable themselves for the duration of
            // the task.
            RaiseCanExecuteChanged();

            try
            {
                await _execute();
            }
            finally
            {
                // The finally block clears the flag whether the task completes or faults, so the
                // command becomes usable again.
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same re-entry guard as AsyncRelayCommand, with the parameter cast to T for both the
    /// predicate and the delegate.
    /// </summary>
    public class AsyncRelayCommand<T> : ICommand
    {
        private readonly Func<T, Task> _execute;
        private readonly Func<T, bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<T, Task> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke((T)parameter!) ?? true);

        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter)) return;

            _isExecuting = true;
            RaiseCanExecuteChanged();

            try
            {
                await _execute((T)parameter!);
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sortable airline route rows. Does not own ICommand close / visible.</summary>
    public class RoutesListViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds the rows in display order; each refill or re-sort clears and re-adds them, raising
        /// collection notifications for every item.
        /// </summary>
        public ObservableCollection<Route> CurrentAirlineRoutes { get; } = new();

        /// <summary>
        /// Starts sorted by callsign in ascending order.
        /// </summary>
        private string _routeSortKey = "callsign";
        private bool _routeSortAsc = true;

        public RoutesListViewModel()
        {
            SortRoutesCommand = new RelayCommand<string>(SortRoutes);
        }

        /// <summary>
        /// Replaces every row and then re-applies the current sort key and direction.
        /// </summary>
        public void SetRoutes(IEnumerable<Route> routes)
        {
            CurrentAirlineRoutes.Clear();
            foreach (var r in routes)
                CurrentAirlineRoutes.Add(r);
            ApplyRouteSort();
        }

        public ICommand SortRoutesCommand { get; }

        public string RouteSortInd => SortInd("route");
        public string CallsignSortInd => SortInd("callsign");
        public string AircraftSortInd => SortInd("aircraft");
        public string DistanceSortInd => SortInd("distance");
        public string DurationSortInd => SortInd("duration");

        /// <summary>
        /// Only the active column gets an arrow; all other columns get an empty string.
        /// </summary>
        private string SortInd(string key)
        {
            if (_routeSortKey != key) return "";
            return _routeSortAsc ? "▲" : "▼";
        }

        /// <summary>
        /// Clicking the active column flips the direction and a new column starts ascending; for
        /// example callsign ascending becomes descending, and clicking distance then sorts by
        /// distance ascending.
        /// </summary>
        private void SortRoutes(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            if (_routeSortKey == key)
                _routeSortAsc = !_routeSortAsc;
            else
            {
                _routeSortKey = key;
                _routeSortAsc = true;
            }
            ApplyRouteSort();
            // All five indicators are notified, because the previous column loses its arrow and
            // the new one gains one.
            OnPropertyChanged(nameof(RouteSortInd));
            OnPropertyChanged(nameof(CallsignSortInd));
            OnPropertyChanged(nameof(AircraftSortInd));
            OnPropertyChanged(nameof(DistanceSortInd));
            OnPropertyChanged(nameof(DurationSortInd));
        }

        /// <summary>
        /// Copies the rows, sorts the copy, reverses it for descending order and writes it back;
        /// List.Sort is not stable, so rows with equal keys may change their relative order.
        /// </summary>
        protected void ApplyRouteSort()
        {
            // An empty or single-row list has nothing to reorder.
            if (string.IsNullOrWhiteSpace(_routeSortKey) || CurrentAirlineRoutes.Count < 2) return;

            var list = CurrentAirlineRoutes.ToList();
            // Text columns compare ordinally ignoring case; route compares the combined
            // "departure-arrival" string; an unknown key treats every pair of rows as equal.
            Comparison<Route> cmp = _routeSortKey switch
            {
                "route" => (a, b) => string.Compare(a.DepartureAirport + "-" + a.ArrivalAirport, b.DepartureAirport + "-" + b.ArrivalAirport, StringComparison.OrdinalIgnoreCase),
                "callsign" => (a, b) => string.Compare(a.FlightNumber, b.FlightNumber, StringComparison.OrdinalIgnoreCase),
                "aircraft" => (a, b) => string.Compare(a.AircraftType, b.AircraftType, StringComparison.OrdinalIgnoreCase),
                "distance" => (a, b) => a.Distance.CompareTo(b.Distance),
                "duration" => (a, b) => a.FlightDuration.CompareTo(b.FlightDuration),
                _ => (_, _) => 0
            };
            list.Sort(cmp);
            if (!_routeSortAsc)
                list.Reverse();

            CurrentAirlineRoutes.Clear();
            foreach (var r in list)
                CurrentAirlineRoutes.Add(r);
        }
    }

    /// <summary>Modal wrapper around <see cref="RoutesListViewModel"/>.</summary>
    public class RoutesModalViewModel : RoutesListViewModel
    {
        /// <summary>
        /// Adds loading, filtering and visibility to the sortable list.
        /// </summary>
        private readonly IAirlineService _airlineService;
        private readonly IAnalyticsService _analytics;
        private bool _isVisible;
        private bool _isHistoricOnly;

        public RoutesModalViewModel(IAirlineService airlineService, IAnalyticsService analytics)
        {
            _airlineService = airlineService;
            _analytics = analytics;
            CloseCommand = new RelayCommand(Close);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        /// <summary>
        /// Title depends on this flag and on the row count, so it is notified when the flag flips
        /// and again after each load.
        /// </summary>
        public bool IsHistoricOnly
        {
            get => _isHistoricOnly;
            private set
            {
                if (SetProperty(ref _isHistoricOnly, value))
                    OnPropertyChanged(nameof(Title));
            }
        }

        public string Title => IsHistoricOnly ? $"Historic routes ({CurrentAirlineRoutes.Count})" : $"All routes ({CurrentAirlineRoutes.Count})";

        public ICommand CloseCommand { get; }

        /// <summary>
        /// Hides the modal and clears the historic flag; the loaded rows stay in the collection
        /// until the next open.
        /// </summary>
        private void Close()
        {
            IsVisible = false;
            IsHistoricOnly = false;
        }

        /// <summary>
        /// Convenience overload that opens by the airline's StableKey; a null airline throws before
        /// anything is loaded.
        /// </summary>
        public Task OpenForAirlineAsync(Airline airline, bool historicOnly = false, Func<Route, bool>? isUnlocked = null)
        {
            ArgumentNullException.ThrowIfNull(airline);
            return OpenForAirlineAsync(airline.StableKey, historicOnly, isUnlocked);
        }

        /// <summary>
        /// Order matters: fetch, clear, filter, sort, refresh Title, then show, so the modal
        /// becomes visible with rows already sorted; a blank id returns without touching any state.
        /// </summary>
        public async Task OpenForAirlineAsync(string airlineId, bool historicOnly = false, Func<Route, bool>? isUnlocked = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(airlineId)) return;

                var fresh = await _airlineService.GetAirlineWithRoutesAsync(airlineId);

                CurrentAirlineRoutes.Clear();
                IsHistoricOnly = historicOnly;
                if (fresh?.Routes != null)
                {
                    // When no predicate is given, "unlocked" means every route that is not an
                    // archive route.
                    var unlockOnly = isUnlocked ?? (r => !r.IsArchiveRoute);
                    var source = historicOnly
                        ? fresh.Routes.Where(r => r.IsArchiveRoute)
                        : fresh.Routes.Where(unlockOnly);
                    foreach (var route in source)
                        CurrentAirlineRoutes.Add(route);
                }
                ApplyRouteSort();
                OnPropertyChanged(nameof(Title));
                IsVisible = true;
                // Checks the unfiltered route list, so an airline with only archive routes opened
                // in normal mode shows an empty list without sending this event.
                if (fresh?.Routes == null || !fresh.Routes.Any())
                    _ = _analytics.TrackEventAsync("routeSearchMisses", null, null, "Routes");
            }
            catch
            {
                // Any exception from the fetch, the filter predicate or the sort hides the modal;
                // rows already cleared or added stay as they are.
                IsVisible = false;
            }
        }
    }
}
