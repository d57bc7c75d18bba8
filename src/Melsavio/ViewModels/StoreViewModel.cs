/*
 * Backs the store sheet: the constructor builds a fixed catalog of pills, the cart applies
 * ownership and bundle rules to durable archive items, checkout goes through the payment service,
 * opening the store reconciles pending checkouts, and owned XP boosts are activated through the
 * career authority. Everything tied to an account lives behind `_userSessionGate` and a session
 * made of a generation counter, the uid and a cancellation token. Each async method captures that
 * session before its first await and, after every await, applies results only while the session is
 * still current. `SetCurrentUser` and `ResetSession` bump the generation, cancel the old token and
 * clear account-scoped state, so replies for a previous account are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Holds one signed-in account at a time. Catalog pills are rebuilt from `_currentUser`
    /// whenever the snapshot changes, and cart, receipts and status are cleared whenever the
    /// account changes.
    /// </summary>
    public class StoreViewModel : ViewModelBase
    {
        /// <summary>
        /// Shown when the store opens in preview mode and again after each add to cart while
        /// preview is on, so the banner keeps saying purchases cannot go through.
        /// </summary>
        private const string PreviewStatusMessage = "DEV preview - checkout and purchase recovery are disabled.";

        private readonly IStoreService _storeService;
        private readonly IUserService _userService;
        private readonly IPaymentService _paymentService;
        private readonly ICareerAuthorityService _careerAuthority;
        /// <summary>
        /// A single odds context is shared by every networking pill and by the bundle that grants a
        /// networking retry. `ReplaceCurrentUserSnapshot` refreshes it, so all of those pills
        /// reflect the same user.
        /// </summary>
        private readonly StoreNetworkingOddsContext _networkingOdds = new StoreNetworkingOddsContext();
        /// <summary>
        /// Guards the session fields, `_currentUser`, the start of checkout and
        /// `_checkoutCancellation`. Async continuations take it before they touch any account
        /// state.
        /// </summary>
        private readonly object _userSessionGate = new();
        /// <summary>
        /// Receipts for purchases confirmed in the current session, keyed by the id `CheckoutAsync`
        /// generates. The ordinal comparer matches ids exactly. Cleared on every account change.
        /// </summary>
        private readonly Dictionary<string, ConfirmedPurchase> _purchaseReceipts = new(StringComparer.Ordinal);
        private User? _currentUser;
        /// <summary>
        /// Uid the live session belongs to, stored trimmed. It is empty after `ResetSession`.
        /// </summary>
        private string _userSessionUid = string.Empty;
        /// <summary>
        /// Incremented on each account switch and each reset. A session captured before a sign-out
        /// therefore stays stale even if the same uid signs back in.
        /// </summary>
        private long _userSessionGeneration;
        /// <summary>
        /// Null means no session, which makes `TryCaptureUserSession` fail. It is replaced, then
        /// cancelled and disposed, whenever the account changes.
        /// </summary>
        private CancellationTokenSource? _userSessionCancellation;
        private bool _isPreviewMode;
        /// <summary>
        /// Receipt that `ShowPurchaseReceipt` displays: either the most recent purchase or one
        /// chosen by id.
        /// </summary>
        private ConfirmedPurchase? _lastPurchase;
        private bool _isPurchaseReceiptVisible;
        private ICommand? _closePurchaseReceiptCommand;
        private bool _isVisible;
        /// <summary>
        /// Drives the banner colors and glyph. It starts as Info so an empty banner uses the
        /// neutral style.
        /// </summary>
        private StoreStatusKind _statusKind = StoreStatusKind.Info;
        /// <summary>
        /// Raised under `_userSessionGate` only after the user's id and the captured session both
        /// match the live session, so handlers run while the gate is held.
        /// </summary>
        public event Action<User>? UserUpdated;
        /// <summary>
        /// Raised after a successful checkout once the receipt is stored, still inside the session
        /// check.
        /// </summary>
        public event Action<ConfirmedPurchase>? PurchaseCompleted;
        public bool IsPurchaseReceiptVisible
        {
            get => _isPurchaseReceiptVisible;
            private set => SetProperty(ref _isPurchaseReceiptVisible, value);
        }

        /// <summary>
        /// Falls back to an empty array so bindings never see null when there is no purchase.
        /// </summary>
        public IReadOnlyList<PurchaseLine> PurchaseReceiptLines => _lastPurchase?.Lines ?? Array.Empty<PurchaseLine>();

        /// <summary>
        /// Built on first read and reused after that. It only hides the receipt and leaves
        /// `_lastPurchase` alone, so the receipt can be shown again later.
        /// </summary>
        public ICommand ClosePurchaseReceiptCommand =>
            _closePurchaseReceiptCommand ??= new RelayCommand(() => IsPurchaseReceiptVisible = false);

        /// <summary>
        /// With an id, this switches to that stored receipt, and an unknown id returns without
        /// changing anything. Without an id, it reshows the last purchase. The lines are always
        /// re-notified, but the sheet opens only for a receipt owned by the current account.
        /// </summary>
        public void ShowPurchaseReceipt(string? purchaseId = null)
        {
            if (!string.IsNullOrEmpty(purchaseId))
            {
                if (!_purchaseReceipts.TryGetValue(purchaseId, out var receipt)) return;
                _lastPurchase = receipt;
            }
            OnPropertyChanged(nameof(PurchaseReceiptLines));
            // When `_lastPurchase` and `_currentUser` are both null, the ids compare equal (null
            // == null), so the explicit null check is what keeps the sheet closed in that case.
            if (_lastPurchase?.UserId == _currentUser?.Id && _lastPurchase != null)
            {
                IsPurchaseReceiptVisible = true;
            }
        }

        /// <summary>
        /// Raised by `ViewHistoricRolesCommand` only after the store has been closed.
        /// </summary>
        public event Action? ViewHistoricRolesRequested;

        /// <summary>
        /// Set by the host. When it returns true, `ActivateXpBoostAsync` asks for a second tap
        /// before activating.
        /// </summary>
        public Func<bool>? IsFlightInProgress { get; set; }
        /// <summary>
        /// Duration in days of the boost waiting for a mid-flight confirmation, or -1 when none is
        /// waiting. For example, tapping the 7-day boost mid-flight stores 7, and a second tap on
        /// the same duration goes through.
        /// </summary>
        private int _pendingBoostConfirmDays = -1;

        public ObservableCollection<StorePill> FeaturedPills { get; } = new();
        public ObservableCollection<StorePill> ArchivePills { get; } = new();
        public ObservableCollection<StorePill> CreditPills { get; } = new();
        public ObservableCollection<StorePill> JobNetworkingPills { get; } = new();
        public ObservableCollection<StorePill> ContractGigPills { get; } = new();
        public ObservableCollection<StorePill> XpBoostPills { get; } = new();
        public ObservableCollection<StorePill> ProPills { get; } = new();
        public ObservableCollection<XpBoostInventoryItem> XpBoostInventory { get; } = new();
        public ObservableCollection<CartLine> Cart { get; } = new();
        /// <summary>
        /// Also an element of `FeaturedPills`. `RefreshArchivePassPill` swaps it at the same index
        /// so its position in the featured list is kept.
        /// </summary>
        public StorePill? ArchivePassPill { get; private set; }

        public bool CartIsEmpty => Cart.Count == 0;
        public bool CartHasItems => Cart.Count > 0;
        /// <summary>
        /// Sums the Usd of every line with two decimals. For example, 9.99 and 2.99 give "$12.98",
        /// and an empty cart gives "$0.00".
        /// </summary>
        public string CartTotalDisplay => $"${Cart.Sum(c => c.Pill.Usd):0.00}";

        public ICommand AddToCartCommand { get; }
        public ICommand RemoveFromCartCommand { get; }
        public ICommand CheckoutCommand { get; }
        public ICommand CancelCheckoutCommand { get; }
        public ICommand ActivateXpBoostCommand { get; }
        public ICommand SelectCategoryCommand { get; }
        public ICommand ViewHistoricRolesCommand { get; }

        private string _selectedCategory = CategoryFeatured;

        public string SelectedCategory
        {
            get => _selectedCategory;
            private set
            {
                // The value is normalized first, so "Bundles" and "featured" both select featured.
                // When the normalized value equals the current one, SetProperty returns false and
                // none of the dependent notifications below fire.
                if (!SetProperty(ref _selectedCategory, NormalizeCategory(value))) return;
                OnPropertyChanged(nameof(IsFeaturedSelected));
                OnPropertyChanged(nameof(IsArchivesSelected));
                OnPropertyChanged(nameof(IsCreditsSelected));
                OnPropertyChanged(nameof(IsNetworkingSelected));
                OnPropertyChanged(nameof(IsContractsSelected));
                OnPropertyChanged(nameof(IsXpBoostsSelected));
                OnPropertyChanged(nameof(IsProSelected));
                OnPropertyChanged(nameof(SelectedCategoryTitle));
                OnPropertyChanged(nameof(SelectedCategoryIconPath));
                OnPropertyChanged(nameof(SelectedCategoryDescription));
                OnPropertyChanged(nameof(CartEmptyHint));
            }
        }

        public bool IsFeaturedSelected => SelectedCategory == CategoryFeatured;
        public bool IsArchivesSelected => SelectedCategory == CategoryArchives;
        public bool IsCreditsSelected => SelectedCategory == CategoryCredits;
        public bool IsNetworkingSelected => SelectedCategory == CategoryNetworking;
        public bool IsContractsSelected => SelectedCategory == CategoryContracts;
        public bool IsXpBoostsSelected => SelectedCategory == CategoryXpBoosts;
        public bool IsProSelected => SelectedCategory == CategoryPro;

        /// <summary>
        /// Only `NormalizeCategory` values reach this property, so the fallback branch is in
        /// practice the credits category. The same holds for the three switches below.
        /// </summary>
        public string SelectedCategoryTitle => SelectedCategory switch
        {
            CategoryFeatured => "Featured bundles",
            CategoryArchives => "Historic routes",
            CategoryNetworking => "Job networking",
            CategoryContracts => "Contract gigs",
            CategoryXpBoosts => "XP boosts",
            CategoryPro => "Melsavio Pro",
            _ => "Credits"
        };

        public string SelectedCategoryIconPath => SelectedCategory switch
        {
            CategoryFeatured => "avares://Melsavio/Assets/icons/sparkle.svg",
            CategoryArchives => "avares://Melsavio/Assets/icons/sparkle.svg",
            CategoryNetworking => "avares://Melsavio/Assets/icons/handshake.svg",
            CategoryContracts => "avares://Melsavio/Assets/icons/briefcase.svg",
            CategoryXpBoosts => "avares://Melsavio/Assets/icons/trending-up.svg",
            CategoryPro => "avares://Melsavio/Assets/icons/sparkle.svg",
            _ => "avares://Melsavio/Assets/icons/wallet.svg"
        };

        public string SelectedCategoryDescription => SelectedCategory switch
        {
            CategoryFeatured => "Bundles for focused sessions.",
            CategoryArchives => "Historic route collections and legacy airline flying.",
            CategoryNetworking => "Turn long-shot higher-tier applications into competitive odds.",
            CategoryContracts => "Work for any airline temporarily for a few legs.",
            CategoryXpBoosts => "Earn more XP for a set period of time.",
            CategoryPro => "Companion apps and advanced career tools are planned for a future release.",
            _ => "Wallet top-ups"
        };

        public string CartEmptyHint => SelectedCategory switch
        {
            CategoryFeatured => "Add an accelerator bundle",
            CategoryArchives => "Add a historic route pack",
            CategoryNetworking => "Add networking credits to retry",
            CategoryContracts => "Add a contract gig bundle",
            CategoryXpBoosts => "Add an XP boost",
            CategoryPro => "Subscriptions are not available yet",
            _ => "Add a credit pack to continue"
        };

        /// <summary>
        /// Falls back to a fixed text when no user is set. `RefreshXpBoostInventory` raises this
        /// and the other user-derived displays below.
        /// </summary>
        public string ActiveXpBoostDisplay => _currentUser?.ActiveXpBoostDisplay ?? "No active XP boost";

        /// <summary>
        /// True only when at least one duration has a positive count. A list of four zero-count
        /// items counts as empty.
        /// </summary>
        public bool HasXpBoostInventory => XpBoostInventory.Any(i => i.Count > 0);

        public bool NoXpBoostInventory => !HasXpBoostInventory;

        public string ContractGigInventoryDisplay
        {
            get
            {
                if (_currentUser == null) return "No contract gigs";
                // Uses N0 grouping and plural agreement: 1 gives "1 contract leg available", and
                // 1200 gives "1,200 contract legs available".
                return $"{_currentUser.TotalContractGigLegs:N0} contract leg{(_currentUser.TotalContractGigLegs == 1 ? "" : "s")} available";
            }
        }

        public string ActiveContractGigDisplay => _currentUser?.ActiveContractGigDisplay ?? "No active contract gig";

        public bool HasOwnedArchivePacks => (_currentUser?.OwnedArchiveRoutePacks?.Count ?? 0) > 0;

        public string OwnedArchiveRoutePacksDisplay
        {
            get
            {
                var packs = _currentUser?.OwnedArchiveRoutePacks;
                // If `packs` is non-null, `_currentUser` is non-null too, which is why the next
                // line can use the null-forgiving operator.
                if (packs == null || packs.Count == 0) return "No historic route packs owned";

                // Owning the volume short-circuits the per-pack names and shows one fixed summary
                // instead.
                if (_currentUser!.HasHistoricalArchiveVolumeOne)
                {
                    return "Historical Archive Volume 1 · 4 collections";
                }

                // Ids that `ArchivePackDisplayName` does not know map to "" and are dropped.
                // Duplicates collapse. Two unknown ids therefore leave the list empty and fall
                // through to "2 historic route packs owned".
                var names = packs
                    .Select(ArchivePackDisplayName)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct()
                    .ToList();

                if (names.Count > 0) return string.Join(" · ", names);
                return $"{packs.Count:N0} historic route pack{(packs.Count == 1 ? "" : "s")} owned";
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }
        public ICommand CloseCommand { get; }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                // `HasStatus` is re-notified only when the text actually changes, and an empty
                // string hides the banner.
                if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus));
            }
        }
        public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

        /// <summary>
        /// This and the next three properties pick a value by `_statusKind`, with Info as the
        /// fallback. `SetStatus` notifies all four together.
        /// </summary>
        public IBrush StatusAccent => _statusKind switch
        {
            StoreStatusKind.Success => B("#34d399"),
            StoreStatusKind.Error => B("#f87171"),
            _ => B("#b6d9fc")
        };

        public IBrush StatusBg => _statusKind switch
        {
            StoreStatusKind.Success => B("#122a1e"),
            StoreStatusKind.Error => B("#2a1618"),
            _ => B("#16242a")
        };

        public IBrush StatusBorder => _statusKind switch
        {
            StoreStatusKind.Success => B("#215139"),
            StoreStatusKind.Error => B("#5b2b2f"),
            _ => B("#2a3f47")
        };

        public string StatusGlyph => _statusKind switch
        {
            StoreStatusKind.Success => "✓",
            StoreStatusKind.Error => "✕",
            _ => "⋯"
        };

        public ICommand DismissStatusCommand { get; private set; }

        /// <summary>
        /// Parses the hex text and builds a new brush on every read.
        /// </summary>
        private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

        /// <summary>
        /// The kind is stored before the message, so bindings that react to `StatusMessage` already
        /// read the new kind. The visual properties are raised unconditionally, so a kind change
        /// with identical text still restyles the banner.
        /// </summary>
        private void SetStatus(StoreStatusKind kind, string message)
        {
            _statusKind = kind;
            StatusMessage = message;
            OnPropertyChanged(nameof(StatusAccent));
            OnPropertyChanged(nameof(StatusBg));
            OnPropertyChanged(nameof(StatusBorder));
            OnPropertyChanged(nameof(StatusGlyph));
        }

        /// <summary>
        /// Resets the kind to Info and empties the text, which hides the banner through
        /// `HasStatus`.
        /// </summary>
        private void ClearStatus() => SetStatus(StoreStatusKind.Info, "");

        private string _statusMessage = "";

        /// <summary>
        /// Builds the catalog in a fixed order: the featured bundles with the archive pass, then
        /// credits, networking, archives, contract gigs, boosts and pro, then the commands. Pills
        /// that depend on the account start with no user and are rebuilt by `SetCurrentUser`.
        /// </summary>
        public StoreViewModel(
            IStoreService storeService,
            IUserService userService,
            IPaymentService paymentService,
            ICareerAuthorityService careerAuthority)
        {
            _storeService = storeService;
            _userService = userService;
            _paymentService = paymentService;
            _careerAuthority = careerAuthority;

            FeaturedPills.Add(new StorePill
            {
                Primary = "Weekend Ops",
                Price = "$9.99",
                Kind = "bundle", Usd = (decimal)9.99, IsWide = true,
                ContractGigLegs = 3, XpBoostDays = 3, XpMultiplier = 2m,
                SubtitleOverride = "3 flights on any airline + 3-day 2x XP",
                BadgeOverride = "Most popular"
            });

            FeaturedPills.Add(new StorePill
            {
                Primary = "Airline Chase Pack",
                Price = "$16.99",
                Kind = "bundle", Usd = (decimal)16.99, IsWide = true,
                ContractGigLegs = 5, XpBoostDays = 7, XpMultiplier = 2m, ConnectionQty = 1,
                NetworkingOdds = _networkingOdds,
                SubtitleOverride = "5 flights on any airline + 1 networking retry + 7-day 2x XP",
                BadgeOverride = "Best bundle"
            });

            // With a null user this is the tier-0, full-price pass. It is replaced in place later
            // by `RefreshArchivePassPill`.
            ArchivePassPill = BuildArchivePassPill(null);
            FeaturedPills.Add(ArchivePassPill);

            foreach (var (primary, price, kind, usd, credits) in new (string, string, string, decimal, decimal)[]
            {
                ("15,000 credits", "$2.99", "credit", (decimal)2.99, 15000),
                ("40,000 credits", "$5.99", "credit", (decimal)5.99, 40000),
                ("80,000 credits", "$9.99", "credit", (decimal)9.99, 80000),
                ("150,000 credits", "$12.99", "credit", (decimal)12.99, 150000),
            })
            {
                // Credit pills use `CategoryCredits` as their Kind. Only "archive" is treated as
                // durable, so credit packs can appear in the cart any number of times.
                CreditPills.Add(new StorePill
                {
                    Primary = primary, Price = price,
                    Kind = CategoryCredits, Usd = usd, Credits = credits
                });
            }

            foreach (var (primary, price, kind, usd, connectionQty) in new (string, string, string, decimal, int)[]
            {
                ("1 networking credit", "$5.99", "connection", 5.99m, 1),
                ("3 networking credits", "$14.99", "connection", 14.99m, 3),
                ("5 networking credits", "$22.99", "connection", 22.99m, 5),
            })
            {
                // Every networking pill gets the same `_networkingOdds` instance.
                JobNetworkingPills.Add(new StorePill
                {
                    Primary = primary, Price = price,
                    Kind = "connection", Usd = usd, ConnectionQty = connectionQty,
                    NetworkingOdds = _networkingOdds
                });
            }

            // With no user yet, every archive pack is priced and enabled.
            RefreshArchivePills();

            foreach (var (primary, subtitle, price, usd, legs) in new (string, string, string, decimal, int)[]
            {
                ("1 contract flight", "Fly any airline's routes", "$2.99", (decimal)2.99, 1),
                ("3 contract flights", "Short run with any airline", "$5.99", (decimal)5.99, 3),
                ("5 contract flights", "Focused run with any airline", "$9.99", (decimal)9.99, 5),
                ("10 contract flights", "Extended run with any airline", "$12.99", (decimal)12.99, 10),
            })
            {
                // Contract gig bundles grant only legs. They are consumable, so duplicates are
                // allowed in the cart.
                ContractGigPills.Add(new StorePill
                {
                    Primary = primary,
                    SubtitleOverride = subtitle,
                    Price = price, Kind = "contract_gig", Usd = usd,
                    ContractGigLegs = legs
                });
            }

            foreach (var (primary, price, kind, usd, days) in new (string, string, string, decimal, int)[]
            {
                ("2x · 24h", "$2.99", "xp_boost", (decimal)2.99, 1),
                ("2x · 3d", "$5.99", "xp_boost", (decimal)5.99, 3),
                ("2x · 7d", "$9.99", "xp_boost", (decimal)9.99, 7),
                ("2x · 30d", "$12.99", "xp_boost", (decimal)12.99, 30),
            })
            {
                // Every boost pill uses a 2x multiplier. Days select the duration, and
                // `RefreshXpBoostInventory` uses the same four values: 1, 3, 7 and 30.
                XpBoostPills.Add(new StorePill
                {
                    Primary = primary, Price = price, Kind = "xp_boost", Usd = usd,
                    XpBoostDays = days, XpMultiplier = 2m
                });
            }

            // The pro pill is disabled, so `AddToCart` ignores it. Its Usd is 0, so nothing could
            // be charged for it.
            ProPills.Add(new StorePill { Primary = "Coming soon", Price = "$5.99/mo", Kind = CategoryPro, Usd = 0m, Enabled = false });

            AddToCartCommand = new RelayCommand<StorePill>(AddToCart);
            RemoveFromCartCommand = new RelayCommand<CartLine>(RemoveFromCart);
            CheckoutCommand = new AsyncRelayCommand(CheckoutAsync);
            // Can execute only for a non-null item that allows activation while preview is off.
            // `SetPreviewMode` re-raises CanExecuteChanged so the buttons update.
            ActivateXpBoostCommand = new AsyncRelayCommand<XpBoostInventoryItem>(
                ActivateXpBoostAsync,
                item => item is not null && !IsPreviewMode && item.CanActivate);
            SelectCategoryCommand = new RelayCommand<string>(SelectCategory);
            CancelCheckoutCommand = new RelayCommand(CancelCheckout);
            CloseCommand = new RelayCommand(CloseStore);
            DismissStatusCommand = new RelayCommand(ClearStatus);
            // Does nothing unless the user owns at least one archive pack. The store closes before
            // the event fires.
            ViewHistoricRolesCommand = new RelayCommand(() =>
            {
                if (!HasOwnedArchivePacks) return;
                CloseStore();
                ViewHistoricRolesRequested?.Invoke();
            });
        }

        /// <summary>
        /// A category is applied through the normalizing setter, so unknown names land on featured.
        /// In preview, only the notice is shown. Otherwise reconciliation starts without being
        /// awaited; `ReconcilePendingAsync` swallows its own errors.
        /// </summary>
        public void Open(string? category = null)
        {
            if (!string.IsNullOrWhiteSpace(category))
                SelectedCategory = category;
            IsVisible = true;
            if (IsPreviewMode)
            {
                SetStatus(StoreStatusKind.Info, PreviewStatusMessage);
                return;
            }
            _ = ReconcilePendingAsync();
        }


        public bool IsPreviewMode => _isPreviewMode;

        /// <summary>
        /// Returns early when the value is unchanged. Otherwise it rebuilds the inventory, because
        /// `CanActivate` depends on preview mode, and re-notifies the checkout bindings.
        /// </summary>
        internal void SetPreviewMode(bool enabled)
        {
            if (!SetProperty(ref _isPreviewMode, enabled, nameof(IsPreviewMode))) return;
            RefreshXpBoostInventory();
            (ActivateXpBoostCommand as AsyncRelayCommand<XpBoostInventoryItem>)?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanCheckout));
            OnPropertyChanged(nameof(CheckoutButtonText));
            OnPropertyChanged(nameof(CheckoutButtonShowsTotal));
        }


        /// <summary>
        /// Asks the payment service to settle checkouts left pending for this uid. Only a
        /// successful result with a message leads to a user refresh, and the refresh applies only
        /// while the captured session is still live.
        /// </summary>
        private async Task ReconcilePendingAsync()
        {
            // Fire-and-forget; called on Store open.
            if (!_paymentService.IsConfigured)
                return;
            // Fails with no signed-in user or a cancelled session, so nothing is reconciled for a
            // signed-out store.
            if (!TryCaptureUserSession(out var session))
                return;

            try
            {
                var result = await _paymentService
                    .ReconcilePendingCheckoutsAsync(session.Uid, session.Token);
                // The account may have changed during the await. A stale result is dropped before
                // anything is read from it.
                if (!IsUserSessionCurrent(session))
                    return;
                if (!result.Success || string.IsNullOrWhiteSpace(result.Message))
                    return; // nothing actionable

                // Pull fresh user so balance/grants reflect post-reconcile state.
                var fresh = await _userService.GetUserAsync(session.Uid);
                // If the user service returns null, the current snapshot is used, but only while
                // the session is still live.
                var freshUser = fresh ?? GetUserForSession(session);
                // The refresh runs under the gate as a single step. A false result means the
                // session moved on, and `UserUpdated` is then skipped.
                if (freshUser == null || !RunForCurrentUserSession(session, () =>
                {
                    ReplaceCurrentUserSnapshot(freshUser);
                    RefreshXpBoostInventory();
                    RefreshArchivePassPill();
                    RefreshArchivePills();
                    PruneCartOfOwnedOrRedundantDurables();
                    SetStatus(StoreStatusKind.Success, result.Message);
                }))
                {
                    return;
                }
                // Raised outside the mutation, after the snapshot is replaced, and checked against
                // the session again.
                RaiseUserUpdatedIfCurrent(session, freshUser);
            }
            catch (OperationCanceledException) when (!IsUserSessionCurrent(session))
            {
            }
            catch
            {
                // Cart sheet stays usable.
            }
        }

        /// <summary>
        /// Null signs out through `ResetSession`. A blank id throws. Re-setting the same uid while
        /// its session is live keeps the token, generation, cart and receipts and only refreshes
        /// the snapshot and pills. Any other uid starts a fresh session and clears account state
        /// first.
        /// </summary>
        public void SetCurrentUser(User? user)
        {
            if (user == null)
            {
                ResetSession();
                return;
            }

            var uid = user.Id?.Trim() ?? string.Empty;
            if (uid.Length == 0)
                throw new ArgumentException("A store user must have an authenticated uid.", nameof(user));

            CancellationTokenSource? replacedCancellation = null;
            lock (_userSessionGate)
            {
                // For example, a profile refresh for the already signed-in uid gives true, so an
                // open checkout keeps its session and its result is still applied.
                var sameActiveSession = _userSessionCancellation != null
                    && !_userSessionCancellation.IsCancellationRequested
                    && string.Equals(_userSessionUid, uid, StringComparison.Ordinal);
                if (!sameActiveSession)
                {
                    replacedCancellation = _userSessionCancellation;
                    _userSessionCancellation = new CancellationTokenSource();
                    _userSessionUid = uid;
                    _userSessionGeneration++;
                    // Clears the state tied to the old account before the new snapshot is
                    // installed, so nothing from the previous account survives the switch.
                    ClearAccountScopedStateLocked();
                }

                ReplaceCurrentUserSnapshot(user);
                RefreshXpBoostInventory();
                RefreshArchivePassPill();
                RefreshArchivePills();
                PruneCartOfOwnedOrRedundantDurables();
            }

            // The old source is cancelled after the lock is released, so its cancellation
            // callbacks, which run synchronously, do not run while the gate is held.
            CancelAndDispose(replacedCancellation);
        }

        /// <summary>
        /// Always bumps the generation and clears account state, even with no session, which makes
        /// every in-flight operation stale. It also turns preview mode off.
        /// </summary>
        public void ResetSession()
        {
            CancellationTokenSource? replacedCancellation;
            lock (_userSessionGate)
            {
                replacedCancellation = _userSessionCancellation;
                _userSessionCancellation = null;
                _userSessionUid = string.Empty;
                _userSessionGeneration++;
                ClearAccountScopedStateLocked();
            }

            CancelAndDispose(replacedCancellation);
            SetPreviewMode(false);
        }

        /// <summary>
        /// Keeps `_networkingOdds` paired with the snapshot. Every snapshot change goes through
        /// here.
        /// </summary>
        private void ReplaceCurrentUserSnapshot(User? user)
        {
            _currentUser = user;
            _networkingOdds.Refresh(user);
        }

        /// <summary>
        /// Captures the generation, uid and token under the lock. Capture fails when there is no
        /// user, no session, a cancelled session, or a user whose id differs ordinally from the
        /// session uid.
        /// </summary>
        private bool TryCaptureUserSession(out StoreUserSession session)
        {
            lock (_userSessionGate)
            {
                if (_currentUser == null || _userSessionCancellation == null
                    || _userSessionCancellation.IsCancellationRequested
                    || !string.Equals(_currentUser.Id, _userSessionUid, StringComparison.Ordinal))
                {
                    session = default!;
                    return false;
                }

                session = new StoreUserSession(
                    _userSessionGeneration,
                    _userSessionUid,
                    _userSessionCancellation.Token);
                return true;
            }
        }

        private bool IsUserSessionCurrent(StoreUserSession session)
        {
            // A cancelled token already means stale, so this answers without taking the lock.
            if (session.Token.IsCancellationRequested)
                return false;

            lock (_userSessionGate)
            {
                return IsUserSessionCurrentLocked(session);
            }
        }

        /// <summary>
        /// The caller must hold `_userSessionGate`. The session is current only if its token is
        /// live, a live source exists, and the generation, session uid and current user id all
        /// match the captured values.
        /// </summary>
        private bool IsUserSessionCurrentLocked(StoreUserSession session)
        {
            return !session.Token.IsCancellationRequested
                && _userSessionCancellation is { } source
                && !source.IsCancellationRequested
                && _userSessionGeneration == session.Generation
                && string.Equals(_userSessionUid, session.Uid, StringComparison.Ordinal)
                && string.Equals(_currentUser?.Id, session.Uid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Fallback used when the user service returns null. It yields null once the session is
        /// stale, so callers stop.
        /// </summary>
        private User? GetUserForSession(StoreUserSession session)
        {
            lock (_userSessionGate)
            {
                return IsUserSessionCurrentLocked(session) ? _currentUser : null;
            }
        }

        /// <summary>
        /// Runs the mutation under the gate only while the session is current. It returns whether
        /// the mutation ran, which callers use to stop their follow-up work.
        /// </summary>
        private bool RunForCurrentUserSession(StoreUserSession session, Action mutation)
        {
            lock (_userSessionGate)
            {
                if (!IsUserSessionCurrentLocked(session))
                    return false;
                mutation();
                return true;
            }
        }

        private void RaiseUserUpdatedIfCurrent(StoreUserSession session, User user)
        {
            lock (_userSessionGate)
            {
                // The user must also belong to the session uid, so a fetched user for another id
                // is never broadcast.
                if (!string.Equals(user.Id, session.Uid, StringComparison.Ordinal)
                    || !IsUserSessionCurrentLocked(session))
                {
                    return;
                }

                UserUpdated?.Invoke(user);
            }
        }

        /// <summary>
        /// The caller holds `_userSessionGate`. This clears receipts, the snapshot, any pending
        /// boost confirmation, the store's visibility, the checkout state, the cart and the status,
        /// then rebuilds the user-derived pills as if no one were signed in.
        /// </summary>
        private void ClearAccountScopedStateLocked()
        {
            _lastPurchase = null;
            _purchaseReceipts.Clear();
            IsPurchaseReceiptVisible = false;
            OnPropertyChanged(nameof(PurchaseReceiptLines));
            ReplaceCurrentUserSnapshot(null);
            _pendingBoostConfirmDays = -1;
            IsVisible = false;
            // Only the reference is dropped, not cancelled. A checkout still running then fails
            // the ReferenceEquals test in `EndCheckout`, so it cannot reset `IsCheckingOut` for
            // the new account, although it still disposes its own source.
            _checkoutCancellation = null;
            IsCheckingOut = false;
            Cart.Clear();
            RaiseCart();
            ClearStatus();
            RefreshXpBoostInventory();
            RefreshArchivePassPill();
            RefreshArchivePills();
        }

        /// <summary>
        /// Exceptions thrown by cancellation callbacks are swallowed so that Dispose always runs.
        /// </summary>
        private static void CancelAndDispose(CancellationTokenSource? source)
        {
            if (source is null)
                return;
            try
            {
                source.Cancel();
            }
            catch
            {
            }
            source.Dispose();
        }

        private static StorePill BuildArchivePassPill(User? user)
        {
            // Counts only individually bought packs. With no user, the count is 0.
            int owned = user?.OwnedIndividualArchivePackCount ?? 0;

            // Owning the volume yields a disabled pill marked Owned at 0 USD, so it cannot be
            // added to the cart again.
            if (user?.HasHistoricalArchiveVolumeOne == true)
            {
                return new StorePill
                {
                    Primary = "Historical Archive Volume 1",
                    Price = "Owned",
                    Kind = "archive", Usd = 0m, IsWide = true,
                    Enabled = false,
                    ArchiveRoutePacks = ArchivePassGrant,
                    SubtitleOverride = "Concorde, Pan Am, TWA, and US Airways",
                    BadgeOverride = "Owned"
                };
            }

            // Clamped to the last tier. For example, owning 2 packs gives tier 2: 3.99 USD, key
            // "archive_pass_upgrade_from2" and the subtitle "Upgrade: 2 packs you own credited".
            // Owning 4 packs without the volume still gives tier 3 at 0.99.
            int tier = Math.Clamp(owned, 0, ArchivePassTiers.Length - 1);
            var (usd, key) = ArchivePassTiers[tier];

            return new StorePill
            {
                Primary = tier == 0
                    ? "Historical Archive Volume 1"
                    : "Complete Historical Archive Volume 1",
                Price = $"${usd:0.00}",
                Kind = "archive", Usd = usd, IsWide = true,
                ArchiveRoutePacks = ArchivePassGrant,
                ProductKeyOverride = key,
                SubtitleOverride = tier == 0
                    ? "Own Concorde, Pan Am, TWA, and US Airways forever"
                    : "Upgrade: " + $"{tier} pack{(tier == 1 ? "" : "s")}" + " you own credited",
                BadgeOverride = tier == 0 ? "Best value" : "Credit applied"
            };
        }

        /// <summary>
        /// Replaces the pass at its current index to keep its position in the featured list, and
        /// appends it only if the old pill is not found.
        /// </summary>
        private void RefreshArchivePassPill()
        {
            var fresh = BuildArchivePassPill(_currentUser);
            var idx = ArchivePassPill != null ? FeaturedPills.IndexOf(ArchivePassPill) : -1;
            if (idx >= 0)
                FeaturedPills[idx] = fresh;
            else
                FeaturedPills.Add(fresh);
            ArchivePassPill = fresh;
            OnPropertyChanged(nameof(ArchivePassPill));
        }

        /// <summary>
        /// Rebuilt from `ArchivePackDefs` on every call. Owned packs keep their Usd but show
        /// "Owned" and are disabled, so the Enabled check in `AddToCart` rejects them.
        /// </summary>
        private void RefreshArchivePills()
        {
            ArchivePills.Clear();
            foreach (var (title, subtitle, price, usd, packId) in ArchivePackDefs)
            {
                var owned = _currentUser?.OwnsArchiveRoutePack(packId) == true;
                ArchivePills.Add(new StorePill
                {
                    Primary = title,
                    SubtitleOverride = subtitle,
                    Price = owned ? "Owned" : price,
                    Kind = "archive", Usd = usd,
                    Enabled = !owned,
                    ArchiveRoutePacks = new[] { packId },
                    BadgeOverride = owned ? "Owned" : ""
                });
            }
        }

        /// <summary>
        /// Only archive pills are durable. Every other kind is a consumable grant that may repeat
        /// in the cart.
        /// </summary>
        private static bool IsDurable(StorePill pill) => pill.Kind == "archive";

        /// <summary>
        /// True when <paramref name="pill"/> is Historical Archive Volume One — the grant includes
        /// every individual <c>archive_*</c> pack, so buying it makes those lines redundant.
        /// </summary>
        private static bool IsArchivePass(StorePill pill) =>
            (pill.ArchiveRoutePacks ?? Array.Empty<string>()).Any(id =>
                string.Equals(id, "archive_pass_a_tier", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns false with no user. A pill carrying the volume id is owned only through the
        /// volume flag. Any other archive pill counts as owned once any of its pack ids is owned.
        /// </summary>
        private bool OwnsDurable(StorePill pill)
        {
            if (_currentUser is null) return false;
            var packIds = pill.ArchiveRoutePacks ?? Array.Empty<string>();
            if (packIds.Any(id =>
                    string.Equals(id, "archive_pass_a_tier", StringComparison.OrdinalIgnoreCase)))
            {
                return _currentUser.HasHistoricalArchiveVolumeOne;
            }
            // Archive items are owned when any bundled pack is already owned.
            return packIds.Any(id => _currentUser.OwnsArchiveRoutePack(id));
        }

        /// <summary>
        /// Drop durable cart lines the user already owns, and any archive volume lines
        /// beyond the first.
        /// </summary>
        private void PruneCartOfOwnedOrRedundantDurables()
        {
            // Lines are collected first and removed afterwards, because changing an
            // ObservableCollection during foreach throws. For example, a cart holding two volume
            // lines that the user does not own loses the second one. `RaiseCart` runs only when
            // something was removed.
            var toRemove = new List<CartLine>();
            var keptArchiveVolume = false;
            foreach (var line in Cart)
            {
                if (!IsDurable(line.Pill))
                    continue;

                if (OwnsDurable(line.Pill))
                {
                    toRemove.Add(line);
                    continue;
                }

                if (IsArchivePass(line.Pill))
                {
                    if (keptArchiveVolume)
                        toRemove.Add(line);
                    else
                        keptArchiveVolume = true;
                }
            }

            if (toRemove.Count == 0)
                return;

            foreach (var line in toRemove)
                Cart.Remove(line);
            RaiseCart();
        }

        /// <summary>
        /// Checks run in order: checkout in progress, disabled or null pill, full cart, then the
        /// durable rules. Each refusal leaves the cart unchanged and explains why in an Info
        /// status.
        /// </summary>
        private void AddToCart(StorePill? pill)
        {
            if (IsCheckingOut)
            {
                SetStatus(StoreStatusKind.Info, "Finish or cancel the open checkout before changing the cart.");
                return;
            }
            if (pill == null || !pill.Enabled)
                return;
            // The limit counts lines, not quantities. With 20 lines already in the cart, the next
            // add is refused.
            if (Cart.Count >= MaxCartLines)
            {
                SetStatus(StoreStatusKind.Info, $"Your cart is full ({MaxCartLines} items max). Check out or remove an item first.");
                return;
            }
            if (IsDurable(pill))
            {
                if (OwnsDurable(pill))
                {
                    SetStatus(StoreStatusKind.Info, $"You already own {pill.Title}.");
                    return;
                }
                // Durable duplicates are matched by ProductKey, ignoring case.
                if (Cart.Any(c => string.Equals(c.Pill.ProductKey, pill.ProductKey, StringComparison.OrdinalIgnoreCase)))
                {
                    SetStatus(StoreStatusKind.Info, $"{pill.Title} is already in your cart.");
                    return;
                }

                // Adding the volume replaces every durable line already in the cart. Those lines
                // are captured before the volume is added, so the new line itself is kept. With no
                // durable lines held, execution falls through to the plain add below.
                if (IsArchivePass(pill))
                {
                    var heldCollections = Cart.Where(c => IsDurable(c.Pill)).ToList();
                    if (heldCollections.Count > 0)
                    {
                        Cart.Add(new CartLine(pill));
                        foreach (var line in heldCollections)
                            Cart.Remove(line);
                        SetStatus(StoreStatusKind.Info, "Added Historical Archive Volume 1 and removed the packs it already covers.");
                        RaiseCart();
                        return;
                    }
                }
                else if (Cart.Any(c => IsArchivePass(c.Pill)))
                {
                    SetStatus(StoreStatusKind.Info, "Historical Archive Volume 1 already in your cart includes this pack.");
                    return;
                }
            }
            // A successful add clears any earlier refusal message. In preview, it shows the
            // preview notice instead.
            Cart.Add(new CartLine(pill));
            if (IsPreviewMode)
                SetStatus(StoreStatusKind.Info, PreviewStatusMessage);
            else
                ClearStatus();
            RaiseCart();
        }

        /// <summary>
        /// Refused while a checkout is open, so the lines sent for payment match what the cart
        /// shows.
        /// </summary>
        private void RemoveFromCart(CartLine? line)
        {
            if (IsCheckingOut)
            {
                SetStatus(StoreStatusKind.Info, "Finish or cancel the open checkout before changing the cart.");
                return;
            }
            if (line == null) return;
            Cart.Remove(line);
            RaiseCart();
        }

        private bool _isCheckingOut;
        /// <summary>
        /// Checkout availability and the checkout button depend on this, so each change re-notifies
        /// them.
        /// </summary>
        public bool IsCheckingOut
        {
            get => _isCheckingOut;
            private set
            {
                if (!SetProperty(ref _isCheckingOut, value)) return;
                OnPropertyChanged(nameof(CanCheckout));
                OnPropertyChanged(nameof(CanModifyCart));
                OnPropertyChanged(nameof(CheckoutButtonText));
                OnPropertyChanged(nameof(CheckoutButtonShowsTotal));
            }
        }

        /// <summary>
        /// This and `CheckoutButtonShowsTotal` share the same three conditions: items in the cart,
        /// no checkout in progress and preview off.
        /// </summary>
        public bool CanCheckout => CartHasItems && !IsCheckingOut && !IsPreviewMode;
        public bool CanModifyCart => !IsCheckingOut;
        /// <summary>
        /// Preview wins over a running checkout, and a running checkout wins over the plain label.
        /// </summary>
        public string CheckoutButtonText => IsPreviewMode ? "Preview only" : IsCheckingOut ? "Waiting for Stripe" : "Checkout";
        public bool CheckoutButtonShowsTotal => CartHasItems && !IsCheckingOut && !IsPreviewMode;

        private const int MaxCartLines = 20;

        /// <summary>
        /// Source of the checkout in progress. `CancelCheckout` cancels it, and `EndCheckout`
        /// clears it only if it is still the same instance.
        /// </summary>
        private CancellationTokenSource? _checkoutCancellation;

        /// <summary>
        /// Order: preview, then session, then configuration, then `TryBeginCheckout`. After payment
        /// succeeds, the fresh user is installed, the cart is cleared and the pills are rebuilt in
        /// one guarded step. Then `UserUpdated` fires, and finally the receipt is stored and
        /// announced. The finally block always ends the checkout that was started.
        /// </summary>
        internal async Task CheckoutAsync()
        {
            if (IsPreviewMode)
            {
                SetStatus(StoreStatusKind.Info, "Checkout is disabled in the local DEV preview.");
                return;
            }

            if (!TryCaptureUserSession(out var session))
            {
                SetStatus(StoreStatusKind.Error, "Sign in to check out.");
                return;
            }

            if (!_paymentService.IsConfigured)
            {
                // The configuration hint is shown only while the session is still current.
                RunForCurrentUserSession(session, () => SetStatus(StoreStatusKind.Error, _paymentService.ConfigurationHint));
                return;
            }

            // Fails quietly for an empty cart or a checkout already running. It shows a status
            // only when pruning empties the cart.
            if (!TryBeginCheckout(session, out var lines, out var checkoutCancellation))
                return;

            try
            {
                var result = await _paymentService
                    .PurchaseCartAsync(session.Uid, lines, checkoutCancellation.Token);
                // If the account changed during payment, the result is dropped. The finally block
                // still releases this checkout's source.
                if (!IsUserSessionCurrent(session))
                    return;
                if (!result.Success)
                {
                    // A failure whose message starts with the cancellation text is shown as Info,
                    // not as an error.
                    RunForCurrentUserSession(session, () => SetStatus(StatusKindFor(result), result.Message));
                    return;
                }

                // Pull the fresh user from the service and propagate it via
                // UserUpdated so balance / grants show.
                var fresh = await _userService.GetUserAsync(session.Uid);
                // Fallback to the current snapshot when the service returns no user.
                var freshUser = fresh ?? GetUserForSession(session);
                if (freshUser == null || !RunForCurrentUserSession(session, () =>
                {
                    ReplaceCurrentUserSnapshot(freshUser);
                    Cart.Clear();
                    RaiseCart();
                    RefreshXpBoostInventory();
                    RefreshArchivePassPill();
                    RefreshArchivePills();
                    PruneCartOfOwnedOrRedundantDurables();
                    SetStatus(StatusKindFor(result), result.Message);
                }))
                {
                    return;
                }
                RaiseUserUpdatedIfCurrent(session, freshUser);
                // A new 32-digit hex id is generated for each purchase, and the receipt stores its
                // own array of the lines taken when checkout began.
                RunForCurrentUserSession(session, () =>
                {
                    _lastPurchase = new ConfirmedPurchase(session.Uid, Guid.NewGuid().ToString("N"), lines.ToArray());
                    _purchaseReceipts[_lastPurchase.Id] = _lastPurchase;
                    OnPropertyChanged(nameof(PurchaseReceiptLines));
                    PurchaseCompleted?.Invoke(_lastPurchase);
                });
            }
            finally
            {
                EndCheckout(checkoutCancellation);
            }
        }

        /// <summary>
        /// Runs entirely under the gate. It prunes lines the user already owns before building the
        /// purchase lines, then takes a snapshot of the cart and sets `IsCheckingOut`. For example,
        /// a cart holding only a pack bought on another device empties during pruning, gets an Info
        /// status, and returns false.
        /// </summary>
        private bool TryBeginCheckout(
            StoreUserSession session,
            out IReadOnlyList<PurchaseLine> lines,
            out CancellationTokenSource checkoutCancellation)
        {
            lock (_userSessionGate)
            {
                if (IsPreviewMode || !IsUserSessionCurrentLocked(session)
                    || Cart.Count == 0 || IsCheckingOut)
                {
                    lines = Array.Empty<PurchaseLine>();
                    checkoutCancellation = null!;
                    return false;
                }

                PruneCartOfOwnedOrRedundantDurables();
                if (Cart.Count == 0)
                {
                    SetStatus(StoreStatusKind.Info, "Everything in your cart is already owned - nothing to check out.");
                    lines = Array.Empty<PurchaseLine>();
                    checkoutCancellation = null!;
                    return false;
                }

                lines = Cart.Select(c => new PurchaseLine
                {
                    ProductKey = c.Pill.ProductKey,
                    Description = c.Label,
                    PriceUsd = c.Pill.Usd,
                    CreditsGranted = c.Pill.Credits,
                    ConnectionsGranted = c.Pill.ConnectionQty,
                    XpBoostDaysGranted = c.Pill.XpBoostDays,
                    XpBoostMultiplier = c.Pill.XpMultiplier,
                    ContractGigLegsGranted = c.Pill.ContractGigLegs,
                    ArchiveRoutePacksGranted = c.Pill.ArchiveRoutePacks
                }).ToList();
                // Stored in the field so `CancelCheckout` can reach it. It is returned so
                // `EndCheckout` can tell whether a session switch has replaced it.
                checkoutCancellation = new CancellationTokenSource();
                _checkoutCancellation = checkoutCancellation;
                IsCheckingOut = true;
                SetStatus(StoreStatusKind.Info, "Opening secure checkout in your browser. Complete payment there, then come back.");
                return true;
            }
        }

        /// <summary>
        /// Clears the checkout state only when the field still holds this source. The source is
        /// disposed either way, because it belongs to this checkout.
        /// </summary>
        private void EndCheckout(CancellationTokenSource checkoutCancellation)
        {
            lock (_userSessionGate)
            {
                if (ReferenceEquals(_checkoutCancellation, checkoutCancellation))
                {
                    _checkoutCancellation = null;
                    IsCheckingOut = false;
                }
            }

            checkoutCancellation.Dispose();
        }

        /// <summary>
        /// Abort an in-flight checkout from the UI.
        /// </summary>
        private void CancelCheckout()
        {
            lock (_userSessionGate)
            {
                // Does nothing unless a checkout is running. It only signals the token;
                // `IsCheckingOut` stays true until the finally block in `CheckoutAsync` calls
                // `EndCheckout`.
                if (!IsCheckingOut || _checkoutCancellation == null)
                    return;

                _checkoutCancellation.Cancel();
                SetStatus(StoreStatusKind.Info, "Cancelling checkout - no charge was made.");
            }
        }

        /// <summary>
        /// Drops a pending mid-flight confirmation, so after reopening the store the first tap asks
        /// again.
        /// </summary>
        private void CloseStore()
        {
            _pendingBoostConfirmDays = -1;
            IsVisible = false;
        }

        /// <summary>
        /// Map the service result to a UI status kind. Failures whose
        /// message is the "Checkout cancelled." sentinel render in the
        /// info bucket (not-an-error state - the customer just bailed out).
        /// </summary>
        private static StoreStatusKind StatusKindFor(PurchaseResult result)
        {
            if (result.Success) return StoreStatusKind.Success;
            // Matches a prefix, ignoring case. For example, "checkout cancelled by customer" maps
            // to Info, while any other failure text maps to Error.
            if (result.Message.StartsWith("Checkout cancelled", StringComparison.OrdinalIgnoreCase))
                return StoreStatusKind.Info;
            return StoreStatusKind.Error;
        }

        /// <summary>
        /// ObservableCollection does not notify these derived properties, so every cart mutation
        /// must call this.
        /// </summary>
        private void RaiseCart()
        {
            OnPropertyChanged(nameof(CartIsEmpty));
            OnPropertyChanged(nameof(CartHasItems));
            OnPropertyChanged(nameof(CartTotalDisplay));
            OnPropertyChanged(nameof(CanCheckout));
            OnPropertyChanged(nameof(CheckoutButtonShowsTotal));
        }

        private void SelectCategory(string? category)
        {
            // Blank input is ignored. Anything else is normalized, so unknown names select
            // featured.
            if (string.IsNullOrWhiteSpace(category)) return;
            SelectedCategory = category;
        }

        public const string CategoryFeatured = "featured";
        public const string CategoryArchives = "archives";
        public const string CategoryCredits = "credits";
        public const string CategoryNetworking = "networking";
        public const string CategoryContracts = "contracts";
        public const string CategoryXpBoosts = "xp";
        public const string CategoryPro = "pro";


        /// <summary>
        /// Trims and lowercases, then maps aliases. For example, " Job_Networking " gives
        /// networking, and null or an unknown name gives featured.
        /// </summary>
        private static string NormalizeCategory(string? category) => category?.Trim().ToLowerInvariant() switch
        {
            CategoryFeatured or "accelerators" or "accelerator" or "bundle" or "bundles" => CategoryFeatured,
            CategoryArchives or "historic" or "archive" or "archive-routes" or "archive_routes" or "historic-routes" or "historic_routes" => CategoryArchives,
            "connections" or "job-networking" or "job_networking" or CategoryNetworking => CategoryNetworking,
            "contract" or "contract_gig" or "contract-gig" or CategoryContracts => CategoryContracts,
            "xp_boost" or "xp-boost" or "boosts" or CategoryXpBoosts => CategoryXpBoosts,
            CategoryPro => CategoryPro,
            "credit" or CategoryCredits => CategoryCredits,
            _ => CategoryFeatured
        };

        /// <summary>
        /// Order: preview, item and session, mid-flight confirmation, then a fresh user. A pending
        /// request for another duration blocks activation. A new request id and its duration are
        /// saved before the authority call, so a later retry sends the same id. The call is limited
        /// to 15 seconds and tied to the session token. On success, the pending fields are cleared
        /// and saved. On failure, they are kept for a retry.
        /// </summary>
        private async Task ActivateXpBoostAsync(XpBoostInventoryItem? item)
        {
            if (IsPreviewMode)
            {
                SetStatus(StoreStatusKind.Info, "XP boost activation is disabled in the local DEV preview.");
                return;
            }
            if (item == null || !TryCaptureUserSession(out var session))
                return;
            // A second tap with the same duration passes. Tapping a different duration moves the
            // prompt to that duration instead.
            if ((IsFlightInProgress?.Invoke() ?? false) && _pendingBoostConfirmDays != item.Days)
            {
                RunForCurrentUserSession(session, () =>
                {
                    _pendingBoostConfirmDays = item.Days;
                    SetStatus(StoreStatusKind.Info,
                        "You're mid-flight. An XP boost only applies to flights you start after activating, " +
                        "so it won't boost the flight you're on. Tap activate again to start the boost window anyway.");
                });
                return;
            }
            // Clears the prompt and, at the same time, confirms the session is still current
            // before anything is fetched.
            if (!RunForCurrentUserSession(session, () => _pendingBoostConfirmDays = -1))
                return;

            var rawUser = await _userService.GetUserAsync(session.Uid);
            var freshUser = rawUser ?? GetUserForSession(session);
            if (freshUser == null || !IsUserSessionCurrent(session))
                return;
            // For example, a pending 3-day request followed by a tap on the 7-day boost is refused
            // with a prompt to retry the 3-day activation.
            if (!string.IsNullOrWhiteSpace(freshUser.PendingXpBoostActivationRequestId)
                && freshUser.PendingXpBoostActivationDays != item.Days)
            {
                RunForCurrentUserSession(session, () =>
                {
                    ReplaceCurrentUserSnapshot(freshUser);
                    RefreshXpBoostInventory();
                    SetStatus(StoreStatusKind.Error,
                        $"Retry the pending {User.XpBoostDurationLabel(freshUser.PendingXpBoostActivationDays)} activation first.");
                });
                return;
            }

            if (string.IsNullOrWhiteSpace(freshUser.PendingXpBoostActivationRequestId))
            {
                // Generated only when none is pending. An earlier failed attempt's id and duration
                // are therefore reused on retry.
                freshUser.PendingXpBoostActivationRequestId = Guid.NewGuid().ToString("N");
                freshUser.PendingXpBoostActivationDays = item.Days;
                await _userService.UpdateUserAsync(freshUser);
                if (!IsUserSessionCurrent(session))
                    return;
            }

            try
            {
                // Linked to the session token so a sign-out cancels the call, and additionally
                // cancelled after 15 seconds.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                var state = await _careerAuthority
                    .ActivateXpBoostAsync(
                        freshUser.Id,
                        item.Days,
                        freshUser.PendingXpBoostActivationRequestId,
                        cts.Token)
                    ?? throw new InvalidOperationException("Melsavio did not confirm the XP boost activation.");
                if (!IsUserSessionCurrent(session))
                    return;

                // Applies the authority's state to the fresh user, then clears the pending request
                // and saves it.
                state.ApplyTo(freshUser);
                freshUser.PendingXpBoostActivationRequestId = string.Empty;
                freshUser.PendingXpBoostActivationDays = 0;
                await _userService.UpdateUserAsync(freshUser);
                if (!RunForCurrentUserSession(session, () =>
                {
                    ReplaceCurrentUserSnapshot(freshUser);
                    RefreshXpBoostInventory();
                    SetStatus(
                        StoreStatusKind.Success,
                        $"2x XP boost active for {User.XpBoostDurationLabel(item.Days)}.");
                }))
                {
                    return;
                }
                RaiseUserUpdatedIfCurrent(session, freshUser);
            }
            catch (OperationCanceledException) when (!IsUserSessionCurrent(session))
            {
            }
            catch (Exception ex)
            {
                // Installs the user that still carries the pending request, so the inventory shows
                // it, and reports the error text in the status.
                RunForCurrentUserSession(session, () =>
                {
                    ReplaceCurrentUserSnapshot(freshUser);
                    RefreshXpBoostInventory();
                    SetStatus(StoreStatusKind.Error,
                        $"XP boost activation is pending. Reconnect and retry the same boost. ({ex.Message})");
                });
            }
        }

        /// <summary>
        /// Rebuilds four fixed durations. A duration can be activated only with a positive count,
        /// no active boost and preview off; for example, two 3-day boosts while a boost is active
        /// cannot be activated. The other user-derived displays are raised here too, which is why
        /// every snapshot change calls this.
        /// </summary>
        private void RefreshXpBoostInventory()
        {
            XpBoostInventory.Clear();
            bool hasActive = _currentUser?.HasActiveXpBoost == true;
            foreach (var days in new[] { 1, 3, 7, 30 })
            {
                int count = _currentUser?.GetXpBoostCount(days) ?? 0;
                XpBoostInventory.Add(new XpBoostInventoryItem
                {
                    Days = days,
                    Count = count,
                    CanActivate = count > 0 && !hasActive && !IsPreviewMode
                });
            }
            OnPropertyChanged(nameof(ActiveXpBoostDisplay));
            OnPropertyChanged(nameof(HasXpBoostInventory));
            OnPropertyChanged(nameof(NoXpBoostInventory));
            OnPropertyChanged(nameof(ContractGigInventoryDisplay));
            OnPropertyChanged(nameof(ActiveContractGigDisplay));
            OnPropertyChanged(nameof(OwnedArchiveRoutePacksDisplay));
            OnPropertyChanged(nameof(HasOwnedArchivePacks));
        }

        public enum StoreStatusKind
        {
            /// <summary>
            /// Default kind, also used for neutral notices and for cancelled checkouts.
            /// </summary>
            Info,
            Success,
            Error
        }

        /// <summary>
        /// Pass pricing, indexed by packs already owned.
        /// Past the last upgrade tier the price stops decreasing.
        /// </summary>
        private static readonly (decimal Usd, string Key)[] ArchivePassTiers =
        {
            (9.99m, "archive_bundle_a_tier"),        // owns none
            (6.99m, "archive_pass_upgrade_from1"),   // owns 1
            (3.99m, "archive_pass_upgrade_from2"),   // owns 2
            (0.99m, "archive_pass_upgrade_from3")    // owns 3
        };

        /// <summary>
        /// The first id marks the volume itself and is what `IsArchivePass` and `OwnsDurable` look
        /// for. The other ids are the individual packs, matching `ArchivePackDefs`.
        /// </summary>
        private static readonly string[] ArchivePassGrant =
            { "archive_pass_a_tier", "archive_concorde", "archive_pan_am_clipper", "archive_twa_jet_age", "archive_us_airways" };

        /// <summary>
        /// Each pack is priced and granted separately, and this order is the display order in
        /// `ArchivePills`.
        /// </summary>
        private static readonly (string Title, string Subtitle, string Price, decimal Usd, string PackId)[] ArchivePackDefs =
        {
            ("Concorde Archive", "BA/AF supersonic routes", "$2.99", 2.99m, "archive_concorde"),
            ("Pan Am Archive", "Classic Pan Am international flying", "$2.99", 2.99m, "archive_pan_am_clipper"),
            ("TWA Archive", "Trans World jet-era routes", "$2.99", 2.99m, "archive_twa_jet_age"),
            ("US Airways Archive", "Pittsburgh, Philly, Charlotte, Phoenix", "$2.99", 2.99m, "archive_us_airways"),
        };

        /// <summary>
        /// Trims and lowercases before matching. Null or unknown ids give "", which
        /// `OwnedArchiveRoutePacksDisplay` filters out.
        /// </summary>
        private static string ArchivePackDisplayName(string id) => id?.Trim().ToLowerInvariant() switch
        {
            "archive_concorde" => "Concorde",
            "archive_pan_am_clipper" => "Pan Am",
            "archive_twa_jet_age" => "TWA",
            "archive_us_airways" => "US Airways",
            "archive_pass_a_tier" => "Historical Archive Volume 1",
            _ => ""
        };

        /// <summary>
        /// Snapshot captured before an await and compared field by field afterwards. The generation
        /// separates two sign-ins of the same uid.
        /// </summary>
        private sealed record StoreUserSession(
            long Generation,
            string Uid,
            CancellationToken Token);
    }
}
