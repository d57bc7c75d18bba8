using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels
{
    /// <summary>
    /// Model behind the native "You're Hired" celebration shown after an offer is
    /// accepted. Carries the greeting, a compact perk list, the airline logo, and the
    /// outcome of the hire.
    /// </summary>
    public class HireInfo
    {
        /// <summary>
        /// Path/URI the overlay Image binds to. <see cref="HasLogo"/>/<see cref="ShowMonogram"/>
        /// follow whether it is set.
        /// </summary>
        public string? LogoUri { get; set; }
        public bool HasLogo => !string.IsNullOrEmpty(LogoUri);
        public bool ShowMonogram => !HasLogo;
        /// <summary>
        /// The monogram uses the first character of the trimmed name in upper case, or "?" when the
        /// name is blank.
        /// </summary>
        public string Initial => !string.IsNullOrWhiteSpace(AirlineName) ? AirlineName.Trim()[..1].ToUpperInvariant() : "?";

        /// <summary>Builds the celebration for a won offer. Pure presentation — the caller shows it.</summary>
        public static HireInfo ForSuccess(Models.Airline airline, Models.JobOffer offer, IAirlineLogoService logos)
        {
            // The subtitle always gets one to five stars, so a rating of 0 shows one star and 7
            // shows five.
            int stars = Math.Clamp((int)airline.StarRating, 1, 5);
            var info = new HireInfo
            {
                Success = true,
                Eyebrow = "YOU'RE HIRED",
                AirlineName = airline.Name,
                LogoUri = logos.HasAirlineLogo(airline.LogoCode) ? logos.GetAirlineLogoUri(airline.LogoCode) : null,
                Headline = "Welcome to " + airline.Name + "!",
                Subtitle = string.IsNullOrWhiteSpace(offer.SeatRank) ? new string('★', stars) + " airline" : offer.SeatRank + "  ·  " + new string('★', stars),
                DismissLabel = "Let's fly",
            };
            // Pay and base appear only when the offer has them; the two fixed perks always come
            // after them.
            if (!string.IsNullOrWhiteSpace(offer.PayDisplay)) info.Perks.Add(new LevelPerk { Glyph = "💵", Text = "Pay: " + offer.PayDisplay });
            if (!string.IsNullOrWhiteSpace(offer.HubAirport)) info.Perks.Add(new LevelPerk { Glyph = "🏢", Text = "New base: " + offer.HubAirport });
            // U+FE0F asks for the emoji form of the medal rather than plain text.
            info.Perks.Add(new LevelPerk { Glyph = "🎖\uFE0F", Text = "Your rank, XP, and reputation carry over" });
            info.Perks.Add(new LevelPerk { Glyph = "✈", Text = "Your old roster is cleared. Request a new roster for this airline at no charge." });
            return info;
        }

        /// <summary>Builds a friendly "couldn't complete the hire" notice for a failed accept.</summary>
        public static HireInfo ForFailure(string airlineName, string reason)
            => new HireInfo
            {
                Success = false, Eyebrow = "OFFER", AirlineName = airlineName,
                Headline = "Couldn't complete the hire", Subtitle = reason, DismissLabel = "Got it",
            };

        /// <summary>
        /// These defaults describe a success, so a HireInfo built without a factory reads as a
        /// hire.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Eyebrow { get; set; } = "YOU'RE HIRED";
        public string AirlineName { get; set; } = string.Empty;
        public string Headline { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public List<LevelPerk> Perks { get; set; } = new();
        public string DismissLabel { get; set; } = "Let's fly";
    }

    /// <summary>
    /// ViewModel for inbox management - displays and interacts with player emails.
    /// </summary>
    public class InboxViewModel : ViewModelBase
    {
        private readonly IEmailService _emailService;
        private readonly IAirlineLogoService _airlineLogoService;
        private readonly ICareerService _careerService;
        private readonly IAirlineService _airlineService;
        private User? _currentUser;
        private InboxMessage? _openMessage;

        // Raised after an in-email offer is accepted so the shell can refresh anything
        // keyed off the player's job.
        public event EventHandler? JobChanged;

        /// <summary>
        /// The overlay viewer for the currently-open email.
        /// <see cref="ViewEmailCommand"/> populates it.
        /// </summary>
        public EmailViewerViewModel EmailViewer { get; }

        /// <summary>
        /// The per-airline routes browser, shown over the inbox workspace. Opened via the
        /// email viewer's <c>RoutesRequested</c>.
        /// </summary>
        public RoutesModalViewModel RoutesModal { get; }

        /// <summary>Command that opens an email in the overlay viewer.</summary>
        public ICommand ViewEmailCommand { get; }

        public ObservableCollection<InboxMessage> InboxMessages { get; } = new();

        /// <summary>
        /// Converter making an unread row's subject label bolder (600 read, 700 unread).
        /// </summary>
        public static readonly IValueConverter UnreadWeightConverter =
            new FuncValueConverter<bool, FontWeight>(u => u ? FontWeight.Bold : FontWeight.SemiBold);

        /// <summary>
        /// This value is recomputed from the collection on every read and does not observe changes.
        /// Whoever changes read state must raise the change notifications, as Refresh and ViewEmail
        /// do.
        /// </summary>
        public int UnreadCount => InboxMessages.Count(m => m.IsUnread);
        public bool HasUnread => UnreadCount > 0;
        public bool HasEmails => InboxMessages.Count > 0;

        public InboxViewModel(IEmailService emailService, IAirlineLogoService airlineLogoService, ICareerService careerService, IAirlineService airlineService, RoutesModalViewModel routesModal)
        {
            _emailService = emailService;
            _airlineLogoService = airlineLogoService;
            _careerService = careerService;
            _airlineService = airlineService;
            RoutesModal = routesModal;
            EmailViewer = new EmailViewerViewModel();
            EmailViewer.OfferActioned += OnOfferActioned;
            EmailViewer.RoutesRequested += async (_, airlineId) =>
                await RoutesModal.OpenForAirlineAsync(airlineId);
            ViewEmailCommand = new RelayCommand<InboxMessage>(ViewEmail);
            // The inbox is filled at construction, before SetCurrentUser runs, so _currentUser can
            // still be null when an email is opened.
            Refresh();
        }

        public void SetCurrentUser(User user)
        {
            _currentUser = user;
        }

        public void Refresh()
        {
            // The list is cleared first so that calling Refresh again replaces the emails instead
            // of duplicating them.
            InboxMessages.Clear();
            // Fetched once for the batch and shared by every message's presentation.
            var airlines = AirlineMessagePresentation.Catalog(_airlineService);
            foreach (var message in _emailService.GetAllEmails())
            {
                message.ApplyAirlinePresentation(airlines, _airlineLogoService);
                InboxMessages.Add(message);
            }
            OnPropertyChanged(nameof(UnreadCount));
            OnPropertyChanged(nameof(HasUnread));
            OnPropertyChanged(nameof(HasEmails));
        }

        private void ViewEmail(InboxMessage? message)
        {
            if (message == null)
                return;

            // The viewer's OfferActioned event carries only the action string, so the open message
            // is remembered here to know which email it belongs to.
            _openMessage = message;

            // Mark as read
            _emailService.MarkRead(message);
            // Marking a message read does not change HasEmails, so only the unread properties are
            // raised.
            OnPropertyChanged(nameof(UnreadCount));
            OnPropertyChanged(nameof(HasUnread));

            EmailViewer.ShowMessage(message, _airlineService, _airlineLogoService, _currentUser);
        }

        private void OnOfferActioned(object? sender, string action)
        {
            // An action that arrives before any email has been opened is dropped.
            if (_openMessage == null) return;
            _emailService.SetOfferActionStatus(_openMessage, action);
        }

        // Accepting from inside the email hires the player; on success the inbox is
        // refreshed and JobChanged is raised on the UI thread.
        private async void OnOfferAccepted(object? sender, string offerId)
        {
            // Without a signed-in user or an offer id, the accept is ignored silently.
            if (_currentUser == null || string.IsNullOrEmpty(offerId)) return;
            try
            {
                if (await _careerService.AcceptOfferAsync(_currentUser, offerId))
                {
                    // The code after the await may not run on the UI thread. Refresh changes the
                    // bound ObservableCollection, so both it and JobChanged are sent to the UI
                    // thread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        Refresh();
                        JobChanged?.Invoke(this, EventArgs.Empty);
                    });
                }
            }
            catch (Exception ex)
            {
                // In an async void handler, an exception that is not caught goes to the
                // synchronization context and can end the app. Here it is logged instead.
                Console.Error.WriteLine($"[Melsavio] in-email hire failed: {ex.Message}");
            }
        }

    }
}
