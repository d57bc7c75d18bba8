/*
 * Keeps the active user's inbox in memory and mirrors it to a persisted dictionary, under "inbox:"
 * plus the user id, or under a shared legacy key while nobody is signed in. Every public change
 * takes one lock, updates memory, saves, undoes the memory change if the save fails, and only then
 * raises EmailsChanged. Mail for a user other than the active one is written straight into that
 * user's stored state, and the visible list is left alone. Switching to a signed-in user first
 * runs a guarded migration of the shared legacy inbox. That migration archives the legacy inbox
 * and attaches it to the user only when they are the sole eligible account on the device. Messages
 * are stored as DTOs, and the stored welcome text is rewritten from the constants on load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.ViewModels;

namespace Melsavio.Services
{
    /// <summary>
    /// Melsavio's user-scoped inbox.
    /// </summary>
    public class EmailService : IEmailService
    {
        /// <summary>
        /// Inbox key used while no user is signed in, and the starting value of _key, so
        /// IsManagedEmailSubscriberAsync reports false until SetActiveUser picks a user.
        /// </summary>
        private const string LegacySharedKey = "inbox";
        /// <summary>
        /// Store entry whose presence means the legacy migration decision has been saved; its
        /// InboxState is used for LegacyMigratedToUserId and LegacyMigrationVersion, not for
        /// messages.
        /// </summary>
        private const string LegacyMigrationMarkerKey = "__migration:legacy-inbox:v1";
        /// <summary>
        /// Copy of the shared legacy inbox taken during migration; it is written only when no
        /// archive exists yet, so a later run never replaces it.
        /// </summary>
        private const string LegacyArchiveKey = "__archive:legacy-inbox:v1";
        /// <summary>
        /// Subject used to find the archive notice, so EnsureLegacyArchiveNotice adds it at most
        /// once per inbox and MergeInboxStates drops it when the archive is merged in.
        /// </summary>
        private const string LegacyArchiveNoticeSubject = "Older local inbox preserved";
        // Single source for the welcome copy: the inbox reads it from here.
        internal const string WelcomeEmailSubject = "Welcome to Melsavio: your first flight";
        /// <summary>
        /// Stored verbatim, including the ** markers and \r\n breaks, and reimposed on every stored
        /// welcome by RefreshWelcomeMessage at each load.
        /// </summary>
        internal const string WelcomeEmailBody =
            "Welcome to Melsavio.\r\n\r\nMelsavio turns scheduled flights in Microsoft Flight Simulator into a pilot career. Complete flights to earn performance scores, XP, reputation, and virtual pay.\r\n\r\n\r\n" +
            "**Start your first flight**\r\n" +
            "1. On the Dashboard, select Request roster.\r\n" +
            "2. Choose the number and length of your flights. Generate, review, and accept the roster. Your first roster is free.\r\n" +
            "3. Start MSFS and load your aircraft at the scheduled departure airport.\r\n" +
            "4. Open In flight. Melsavio connects automatically. When the status pill is green, select Start flight.\r\n\r\n\r\n" +
            "**Before departure**\r\n" +
            "Use Show Briefing for the route, weather, and runway information. Generate on SimBrief is optional. Using the assigned aircraft adds 50% XP and 50% pay.\r\n\r\n\r\n" +
            "**Finish the flight**\r\n" +
            "Fly to the scheduled arrival, land, taxi in, and shut down both engines for the deboarding announcement. When ready, select End flight & score to complete your flight and see your debrief. You can open other Melsavio pages during the flight; tracking continues in the background.\r\n\r\n\r\n" +
            "**Scores and rewards**\r\n" +
            "Melsavio scores six phases of the flight and reports one overall percentage. Every failed check deducts points. Your score affects XP, reputation, and pay. Distance and airline tier also affect rewards. Higher ranks increase pay and improve hiring odds with higher-tier airlines.\r\n\r\n\r\n" +
            "**Roster rules**\r\n" +
            "Generating or re-rolling a roster preview is free. Accepting your first roster is free. Accepting a replacement before finishing your current roster costs $10,000. Changing jobs clears your roster at no charge, and your first roster with the new employer is free. Skipping a scheduled flight costs $5,000. Melsavio shows each cost before you confirm it.\r\n\r\n\r\n" +
            "**Changing airlines**\r\n" +
            "Apply from the Career page and choose airlines suited to your current rank. The result arrives in your inbox. Airlines may also send recruiting offers after completed flights or through daily recruiting checks. Offers match your rank and reputation, with a rare chance of an airline one tier higher. Every offer stays open for 3 days. You can accept with unfinished flights. Accepting clears your roster and ends any flight in progress without rewards. Completed flights and earned rewards stay. Request a new roster to start flying for your new employer. After a rejection, you can wait for the cooldown or use one networking credit for a major rank- and star-specific odds boost.\r\n\r\n\r\n" +
            "**Need help?**\r\n" +
            "Melsavio is in alpha. If something does not work, report it through the Discord link in Settings.";
        /// <summary>
        /// Active inbox, newest first because pushes insert at index 0; each entry is passed
        /// through Track so an IsUnread change saves. Read and changed only under _inboxGate.
        /// </summary>
        private readonly List<InboxMessage> _emails = new List<InboxMessage>();
        /// <summary>
        /// Guards _emails, _key and store writes. OnMessageChanged also takes it, and because C#
        /// locks are reentrant a property change raised while a public method holds the lock does
        /// not deadlock.
        /// </summary>
        private readonly object _inboxGate = new object();
        /// <summary>
        /// One persisted map holds every user inbox, the legacy inbox, the migration marker and the
        /// archive, each as an InboxState.
        /// </summary>
        private readonly PersistedDictionary<InboxState> _store =
            new PersistedDictionary<InboxState>("emails");
        /// <summary>
        /// Key of the inbox currently in _emails; only SetActiveUser changes it.
        /// </summary>
        private string _key = LegacySharedKey;
        private readonly IAirlineService _airlines;

        public EmailService(IAirlineService? airlines = null)
        {
            // Used only to resolve airline display names; a fresh AirlineService is created when
            // none is passed.
            _airlines = airlines ?? new AirlineService();
            // The legacy inbox is loaded, or seeded with the welcome and saved, before any user is
            // set; a save failure here throws out of the constructor.
            LoadEmails();
        }

        /// <summary>Fires after anything that changes the visible inbox.</summary>
        public event Action? EmailsChanged;

        /// <summary>Returns a stable snapshot of the active inbox.</summary>
        public List<InboxMessage> GetAllEmails()
        {
            lock (_inboxGate)
            {
                // A new list lets callers enumerate while other threads push, but it holds the
                // same message objects, so MarkRead still recognizes them.
                return new List<InboxMessage>(_emails);
            }
        }

        /// <summary>Marks one active message read and persists only on a real edge.</summary>
        public void MarkRead(InboxMessage message)
        {
            lock (_inboxGate)
            {
                // Null or already-read messages return without a save or an event, so repeated
                // calls cost nothing.
                if (message == null || !message.IsUnread)
                {
                    return;
                }
                // A message object not held in the active list, for example one from another
                // user's inbox, is refused.
                if (!_emails.Contains(message))
                {
                    throw new InvalidOperationException("The message is not part of the active inbox.");
                }
                // The handler is detached so MarkAsRead's IsUnread change does not trigger
                // OnMessageChanged's own save; this method saves once and can undo the change on
                // failure.
                message.PropertyChanged -= OnMessageChanged;
                message.MarkAsRead();
                try
                {
                    Persist();
                }
                catch
                {
                    // After a failed save the unread flag is put back so memory matches storage;
                    // the handler is still detached, so this does not start another save.
                    message.IsUnread = true;
                    throw;
                }
                finally
                {
                    // Reattached whether the save succeeded or failed.
                    message.PropertyChanged += OnMessageChanged;
                }
                NotifyEmailsChanged();
            }
        }

        /// <summary>Persists only the one-shot status of an existing job-offer message.</summary>
        public void SetOfferActionStatus(InboxMessage message, string status)
        {
            lock (_inboxGate)
            {
                if (message == null)
                {
                    throw new ArgumentNullException(nameof(message));
                }
                if (!_emails.Contains(message))
                {
                    throw new InvalidOperationException("The message is not part of the active inbox.");
                }
                // An ordinally equal status is a no-op, with no save and no event.
                if (string.Equals(message.OfferActionStatus, status, StringComparison.Ordinal))
                {
                    return;
                }
                var previous = message.OfferActionStatus;
                // Detached so the change and its rollback never reach OnMessageChanged during this
                // method's own save.
                message.PropertyChanged -= OnMessageChanged;
                message.OfferActionStatus = status;
                try { Persist(); }
                catch { message.OfferActionStatus = previous; throw; }
                finally { message.PropertyChanged += OnMessageChanged; }
                NotifyEmailsChanged();
            }
        }

        /// <summary>
        /// Trims and prefixes the id, so " u42 " gives "inbox:u42". A null or blank id throws
        /// rather than falling back to the legacy key.
        /// </summary>
        private static string UserInboxKey(string userId)
        {
            var id = userId?.Trim() ?? string.Empty;
            if (id.Length == 0)
            {
                throw new ArgumentException("A destination user id is required.", nameof(userId));
            }
            return "inbox:" + id;
        }

        /// <summary>Adds a message to a specific user's inbox without exposing another key.</summary>
        private void PushForUser(string userId, InboxMessage message, string? uniqueOfferId = null)
        {
            // Built before the lock, so an invalid id throws before anything is touched.
            var key = UserInboxKey(userId);
            lock (_inboxGate)
            {
                // The target is the active user, so the in-memory list is edited and observers are
                // told.
                if (string.Equals(key, _key, StringComparison.Ordinal))
                {
                    // When an offer id is given, any message with the same OfferId, compared
                    // case-insensitively, makes the push return silently, so an offer sent twice
                    // appears once.
                    if (!string.IsNullOrWhiteSpace(uniqueOfferId) &&
                        _emails.Any(existing => !string.IsNullOrWhiteSpace(existing.OfferId) &&
                            string.Equals(existing.OfferId, uniqueOfferId, StringComparison.OrdinalIgnoreCase)))
                    {
                        return;
                    }
                    // Tracked and put on top; if the save fails it is removed and untracked again,
                    // leaving the list as before.
                    var tracked = Track(message);
                    _emails.Insert(0, tracked);
                    try { Persist(); }
                    catch
                    {
                        _emails.Remove(tracked);
                        tracked.PropertyChanged -= OnMessageChanged;
                        throw;
                    }
                    NotifyEmailsChanged();
                    return;
                }
                // For another user the stored state is edited directly; _emails and observers stay
                // untouched because the visible inbox did not change.
                _store.TryGetValue(key, out var state);
                state ??= new InboxState();
                if (!string.IsNullOrWhiteSpace(uniqueOfferId) &&
                    state.Messages.Any(existing => !string.IsNullOrWhiteSpace(existing.OfferId) &&
                        string.Equals(existing.OfferId, uniqueOfferId, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                // A missing or empty stored inbox first gets the welcome, then the new message is
                // inserted above it, matching what LoadEmails would seed.
                if (state.Messages.Count == 0)
                {
                    state.Messages.Add(InboxMessageDto.FromMessage(CreateWelcomeMessage()));
                }
                state.Messages.Insert(0, InboxMessageDto.FromMessage(message));
                // The whole state is saved; nothing in memory changed, so a failure only needs the
                // IOException.
                _store[key] = state;
                if (_store.LastSaveFailed)
                {
                    throw new IOException("The destination inbox could not be saved to local storage.");
                }
            }
        }

        /// <summary>Send a notification about the pilot's application to a specific airline.</summary>
        public async Task SendJobApplicationResultAsync(string userId, string airlineName, bool accepted, string pilotLevel, string? airlineId = null)
        {
            // The catalogue name replaces the given one when the id resolves; any lookup failure
            // keeps the given name.
            airlineName = await ResolveAirlineNameAsync(airlineId, airlineName);
            var subject = "Thank you for applying to " + airlineName;
            // The accepted flag picks both the message type and which of the two texts is sent.
            var type = accepted ? EmailType.JobSuccess : EmailType.JobFailed;
            string content;

            if (accepted)
            {
                content = $"Congratulations! We're pleased to offer you the position of {pilotLevel} with {airlineName}.\n\n" +
                    $"Your duties will begin from your assigned base.\n\n" +
                    $"You'll be paid per completed flight. The amount scales with your rank, the airline's tier, and your flight score.\n\n" +
                    $"Please confirm your acceptance to begin receiving your flight assignments.\n\n" +
                    "You can accept with flights left on your roster. Accepting clears your roster and ends any flight in progress without rewards. Completed flights and earned rewards stay. Your next roster is free.\n\n" +
                    "We look forward to welcoming you to the skies.";
            }
            else
            {
                content = $"Thank you for your interest in joining {airlineName}. After careful consideration, we regret to inform you that your application for the {pilotLevel} position has not been accepted at this time.\n\n" +
                    $"Reputation affects future application odds. Keep flying to improve your record, or use a job networking credit to retry during cooldown without the rank penalty.\n\n" +
                    $"You can reapply when you're ready.";
            }

            // Created unread and stamped with the current UTC time, for userId, who need not be
            // the active user.
            PushForUser(userId, new InboxMessage(airlineName, subject, DateTime.UtcNow, true, content, type, airlineId: airlineId));
        }

        /// <summary>Send a notification about a pilot promotion to a specific user.</summary>
        public Task SendPromotionEmailAsync(string userId, string newRank)
        {
            // The method is not async, so a save or id failure in PushForUser is thrown straight
            // to the caller instead of inside the returned task.
            PushForUser(userId, new InboxMessage("Melsavio HR", "Promotion to " + newRank, DateTime.UtcNow, true,
                "Congratulations! Your consistent performance has earned you a promotion to " + newRank + ".\n\n" +
                "New routes and higher-tier airlines are now within reach. Keep flying clean and the path to the majors stays open.\n\n" +
                "Melsavio HR", EmailType.Promotion));
            return Task.CompletedTask;
        }

        /// <summary>Send a notification about an outstanding flight to a specific user.</summary>
        public Task SendCommendationEmailAsync(string userId, string flightInfo, FlightCardInfo? flight = null)
        {
            // With a flight card the text points to the card; otherwise flightInfo is named
            // inline.
            var summary = flight != null ? "Outstanding work on the flight below."
                : "Outstanding work on " + flightInfo + ".";
            PushForUser(userId, new InboxMessage("Chief Pilot", "Commendation: outstanding flight", DateTime.UtcNow, true,
                summary + " An exceptional flight that sets a high standard for the fleet.\n\n" +
                "This commendation has been noted in your file.", EmailType.Commendation,
                flightCard: flight));
            return Task.CompletedTask;
        }

        /// <summary>Send a warning about concerning flight conduct to a specific user.</summary>
        public Task SendWarningEmailAsync(string userId, string flightRef, string reason, FlightCardInfo? flight = null)
        {
            // Same choice as the commendation: a card reference, or flightRef written into the
            // sentence.
            var summary = flight != null
                ? "Our review flagged a concern on the flight below: " + reason + "."
                : $"Our review flagged a concern on your {flightRef}: {reason}.";
            PushForUser(userId, new InboxMessage("Flight Safety", "Notice: flight safety review", DateTime.UtcNow, true,
                summary + "\n\nPlease review your procedures. Repeated incidents affect your reputation and standing with employers.",
                EmailType.Warning, flightCard: flight));
            return Task.CompletedTask;
        }

        /// <summary>Send a job offer email to a specific user (they must still accept).</summary>
        public async Task SendJobOfferEmailAsync(string userId, JobOffer offer)
        {
            var airlineName = await ResolveAirlineNameAsync(offer.AirlineId, offer.AirlineName);
            // offer.Id is the dedupe key, so resending an offer already in the inbox adds nothing.
            PushForUser(userId, CreateJobOfferMessage(offer, airlineName), offer.Id);
        }

        private async Task<string> ResolveAirlineNameAsync(string? id, string name)
        {
            // Falls back to the given name when the resolved entry is null and when the catalogue
            // call throws.
            try { return AirlineMessagePresentation.Resolve(await _airlines.GetAllAirlinesAsync(), id, name)?.Name ?? name; }
            catch { return name; }
        }

        // Builds the job-offer message, carrying the offer's base, star tier and pay
        // as a typed OfferCardInfo, without pushing to a user.
        internal static InboxMessage CreateJobOfferMessage(JobOffer offer, string airlineName)
        {
            var airport = Airport.GetByIcao(offer.HubAirport);
            // For a hub of " egll " with an airport whose IATA code is "LHR", icao becomes "EGLL"
            // and baseCode "EGLL/LHR"; with no airport or a blank IATA code baseCode is just
            // "EGLL", and a blank hub gives "".
            var icao = string.IsNullOrWhiteSpace(offer.HubAirport) ? "" : offer.HubAirport.Trim().ToUpperInvariant();
            var iata = airport?.IataCode?.Trim() ?? "";
            var baseCode = iata.Length > 0 ? $"{icao}/{iata}" : icao;
            var card = new OfferCardInfo
            {
                HubIcao = icao,
                BaseCode = baseCode,
                StarDisplay = offer.StarTier > 0 ? offer.StarDisplay : "",
                PayDisplay = offer.PayDisplay ?? "",
            };
            var content = $"{airlineName} likes what they see in your logbook and want you in the {offer.SeatRank} seat.\n\n" +
                "Accept below to join this airline. You can accept even with flights left on your roster. Your old roster will be cleared, and any flight in progress will end without rewards. Completed flights and earned rewards stay. Your first roster with your new employer is free.\n\n" +
                "If you need time, return to this message before the offer expires. Until you accept, you keep your current job and roster.";
            // Stamped with the offer's creation time rather than now; OfferId and AirlineId go
            // into the message so dedupe and merging can match it later.
            return new InboxMessage(airlineName, airlineName + ": job offer", offer.CreatedUtc, true, content,
                EmailType.JobOffer, offer.Id, offer.AirlineId,
                offerExpiresUtc: offer.ExpiresUtc, offerCard: card);
        }

        /// <summary>Clears all emails from the inbox.</summary>
        public void ClearEmails()
        {
            lock (_inboxGate)
            {
                // Copy kept for rollback if the save fails.
                var previous = _emails.ToList();
                _emails.Clear();
                // A cleared inbox always holds a fresh welcome, never nothing.
                InitializeWelcomeEmail();
                try { Persist(); }
                catch { RestoreInMemory(previous); throw; }
                // Old messages are detached only after the save succeeds, so copies callers still
                // hold no longer trigger saves.
                foreach (var message in previous) { message.PropertyChanged -= OnMessageChanged; }
                NotifyEmailsChanged();
            }
        }

        /// <summary>
        /// Re-associates a push token already stored for this device with <paramref name="userId"/>.
        /// This client keeps no push-token store, so there is nothing to upload again.
        /// </summary>
        public Task ReconcileStoredPushTokenAsync(string? pushToken, string userId)
            => Task.CompletedTask;

        /// <summary>True when mail is delivered to the signed-in user's own inbox (not the legacy shared one).</summary>
        public Task<bool> IsManagedEmailSubscriberAsync()
        {
            lock (_inboxGate)
            {
                // True whenever the active key is a per-user one.
                return Task.FromResult(!string.Equals(_key, LegacySharedKey, StringComparison.Ordinal));
            }
        }

        /// <summary>Sets which user's inbox is loaded (call when authentication state changes).</summary>
        public void SetActiveUser(string? userId)
        {
            lock (_inboxGate)
            {
                // Null or empty selects the legacy inbox; a whitespace-only id reaches
                // UserInboxKey and throws.
                var newKey = string.IsNullOrEmpty(userId) ? LegacySharedKey : UserInboxKey(userId);
                // Same key returns early: no migration, no reload, no event.
                if (string.Equals(newKey, _key, StringComparison.Ordinal))
                {
                    return;
                }
                if (newKey != LegacySharedKey)
                {
                    // Runs on every switch to a signed-in user; the marker and archive checks
                    // inside decide which steps are still pending.
                    MigrateLegacyInboxForSignedInUser(userId!, newKey);
                }
                // Once a marker exists, the shared legacy entry is deleted; a failed delete throws
                // before _key changes.
                if (newKey != LegacySharedKey &&
                    _store.ContainsKey(LegacyMigrationMarkerKey) &&
                    _store.ContainsKey(LegacySharedKey))
                {
                    _store.Remove(LegacySharedKey);
                    if (_store.LastSaveFailed)
                    {
                        throw new IOException("The archived legacy inbox source could not be removed.");
                    }
                }
                var previousKey = _key;
                var previousMessages = _emails.ToList();
                _key = newKey;
                // On a load failure the key and previous messages are restored, so the inbox stays
                // on the earlier user; migration writes already saved stay in place.
                try { LoadEmails(); }
                catch { _key = previousKey; RestoreInMemory(previousMessages); throw; }
                foreach (var message in previousMessages) { message.PropertyChanged -= OnMessageChanged; }
                NotifyEmailsChanged();
            }
        }

        /// <summary>
        /// Runs up to four guarded steps in order: first decision, late restore, version repair,
        /// and notice. Each step rereads the store, so an earlier step's writes feed the later
        /// checks, and any failed save throws.
        /// </summary>
        private void MigrateLegacyInboxForSignedInUser(string userId, string newKey)
        {
            // Computed once, before any step, from the persisted users.
            var canRestoreCurrentUser = TryResolveSafeSoleLegacyOwner(userId);
            if (!_store.ContainsKey(LegacyMigrationMarkerKey))
            {
                _store.TryGetValue(LegacySharedKey, out var legacy);
                var migrationState = new InboxState
                {
                    LegacyMigratedToUserId = canRestoreCurrentUser && legacy?.Messages.Count > 0 ? userId : string.Empty,
                    LegacyMigrationVersion = 2
                };
                var changes = new List<KeyValuePair<string, InboxState>>
                {
                    new(LegacyMigrationMarkerKey, migrationState)
                };
                // A missing legacy entry makes this false, because comparing a null count with 0
                // yields false.
                if (legacy?.Messages.Count > 0)
                {
                    if (!_store.ContainsKey(LegacyArchiveKey))
                    {
                        changes.Add(new KeyValuePair<string, InboxState>(LegacyArchiveKey, legacy));
                    }
                    if (canRestoreCurrentUser)
                    {
                        _store.TryGetValue(newKey, out var current);
                        changes.Add(new KeyValuePair<string, InboxState>(
                            newKey,
                            MergeInboxStates(current, legacy)));
                    }
                }
                // Marker, archive and merged inbox go out in one SetRange call.
                _store.SetRange(changes);
                if (_store.LastSaveFailed)
                {
                    throw new IOException("The legacy inbox migration decision could not be saved.");
                }
            }
            // Late restore: the decision left the mail unattached, but this user now qualifies,
            // for example after other accounts were removed, so the archive is merged into their
            // inbox and recorded in the marker.
            if (_store.TryGetValue(LegacyMigrationMarkerKey, out var marker) &&
                     string.IsNullOrWhiteSpace(marker.LegacyMigratedToUserId) && canRestoreCurrentUser &&
                     _store.TryGetValue(LegacyArchiveKey, out var archivedAfterRejection) &&
                     archivedAfterRejection.Messages.Count > 0)
            {
                _store.TryGetValue(newKey, out var currentAfterMarker);
                marker.LegacyMigratedToUserId = userId;
                marker.LegacyMigrationVersion = 2;
                _store.SetRange(new[]
                {
                    new KeyValuePair<string, InboxState>(
                        newKey, MergeInboxStates(currentAfterMarker, archivedAfterRejection)),
                    new KeyValuePair<string, InboxState>(LegacyMigrationMarkerKey, marker)
                });
                if (_store.LastSaveFailed)
                {
                    throw new IOException("The archived inbox could not be restored to its verified owner.");
                }
            }
            // Version repair: a marker naming this user, compared case-insensitively, with a
            // version below 2 gets the archive merged again; IsSameMessage keeps already present
            // copies from doubling.
            if (_store.TryGetValue(LegacyMigrationMarkerKey, out var restoredMarker) &&
                     string.Equals(
                         restoredMarker.LegacyMigratedToUserId,
                         userId,
                         StringComparison.OrdinalIgnoreCase) &&
                     restoredMarker.LegacyMigrationVersion < 2 &&
                     _store.TryGetValue(LegacyArchiveKey, out var interruptedArchive) &&
                     interruptedArchive.Messages.Count > 0)
            {
                _store.TryGetValue(newKey, out var currentAfterMarker);
                restoredMarker.LegacyMigrationVersion = 2;
                _store.SetRange(new[]
                {
                    new KeyValuePair<string, InboxState>(
                        newKey, MergeInboxStates(currentAfterMarker, interruptedArchive)),
                    new KeyValuePair<string, InboxState>(LegacyMigrationMarkerKey, restoredMarker)
                });
                if (_store.LastSaveFailed)
                {
                    throw new IOException("The archived inbox duplicate-preservation repair could not be saved.");
                }
            }
            // Mail still unattached and archive non-empty: the user gets an explanatory notice
            // instead of the messages.
            if (_store.TryGetValue(LegacyMigrationMarkerKey, out marker) &&
                string.IsNullOrWhiteSpace(marker.LegacyMigratedToUserId) &&
                _store.TryGetValue(LegacyArchiveKey, out var archived) &&
                archived.Messages.Count > 0)
            {
                EnsureLegacyArchiveNotice(newKey);
            }
        }

        /// <summary>
        /// Any exception while reading the "users" store counts as not eligible, so unreadable user
        /// data leaves legacy mail unattached.
        /// </summary>
        private bool TryResolveSafeSoleLegacyOwner(string userId)
        {
            try
            {
                var userStore = new PersistedDictionary<User>("users");
                return IsSafeSoleLegacyOwner(userStore.Values, userId);
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsSafeSoleLegacyOwner(IEnumerable<User> users, string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) return false;
            // Eligible ids are non-blank, are not "demo-user-id" and belong to an email not ending
            // in "@melsavio.local", made distinct case-insensitively. Users {A, a, demo-user-id}
            // with userId "A" give ["A"] and true; users {A, B} give false.
            var candidates = users
                .Where(user => !string.IsNullOrWhiteSpace(user.Id) &&
                    !string.Equals(user.Id, "demo-user-id", StringComparison.OrdinalIgnoreCase) &&
                    !user.Email.EndsWith("@melsavio.local", StringComparison.OrdinalIgnoreCase))
                .Select(user => user.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return candidates.Count == 1 && string.Equals(candidates[0], userId, StringComparison.OrdinalIgnoreCase);
        }

        private void EnsureLegacyArchiveNotice(string newKey)
        {
            // Writes into the target user's stored state, not _emails; the LoadEmails that
            // SetActiveUser runs next brings the notice into view.
            _store.TryGetValue(newKey, out var state);
            state ??= new InboxState();
            if (state.Messages.Any(message => string.Equals(
                    message.Subject, LegacyArchiveNoticeSubject, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            state.Messages.Insert(0, InboxMessageDto.FromMessage(new InboxMessage(
                "Melsavio Support", LegacyArchiveNoticeSubject, DateTime.UtcNow, true,
                "Melsavio found messages created before inboxes were linked to individual accounts. They remain preserved on this device, but this Windows profile contains more than one possible owner. To protect private mail, Melsavio did not attach them to an account automatically. Contact Melsavio Support from this device for assisted recovery.",
                EmailType.Regular)));
            _store[newKey] = state;
            if (_store.LastSaveFailed)
            {
                throw new IOException("The preserved legacy inbox notice could not be saved.");
            }
        }

        internal static InboxState MergeInboxStates(InboxState? current, InboxState legacy)
        {
            // Result is current's messages missing from legacy, then all legacy messages. Current
            // [notice, welcome, offer X] merged with legacy [welcome, offer X, promo] gives
            // legacy's three, because the notice is dropped, the welcome is superseded and offer X
            // matches by id.
            var merged = new InboxState();
            var canonicalWelcomeExists = legacy.Messages.Any(IsWelcomeMessage);
            foreach (var message in current?.Messages ?? Enumerable.Empty<InboxMessageDto>())
            {
                if (string.Equals(message.Subject, LegacyArchiveNoticeSubject, StringComparison.OrdinalIgnoreCase)) continue;
                if (canonicalWelcomeExists && IsWelcomeMessage(message)) continue;
                if (!legacy.Messages.Any(archived => IsSameMessage(archived, message)))
                    merged.Messages.Add(message);
            }
            merged.Messages.AddRange(legacy.Messages);
            return merged;
        }

        /// <summary>
        /// Case-insensitive sender plus subject prefix, so welcomes stored under an older full
        /// subject still match.
        /// </summary>
        private static bool IsWelcomeMessage(InboxMessageDto message) =>
            string.Equals(message.From, "Melsavio HQ", StringComparison.OrdinalIgnoreCase) &&
            message.Subject.StartsWith("Welcome to Melsavio", StringComparison.OrdinalIgnoreCase);

        private static bool IsSameMessage(InboxMessageDto left, InboxMessageDto right)
        {
            // If either side has an offer id, the two match only when both carry the same id;
            // fields are not compared.
            if (!string.IsNullOrWhiteSpace(left.OfferId) || !string.IsNullOrWhiteSpace(right.OfferId))
                return !string.IsNullOrWhiteSpace(left.OfferId) &&
                    string.Equals(left.OfferId, right.OfferId, StringComparison.OrdinalIgnoreCase);
            if (IsWelcomeMessage(left) && IsWelcomeMessage(right)) return true;
            // Without offer ids, every listed field must match; ReceivedUtc and IsUnread are not
            // compared, so read-state differences do not make copies distinct.
            return left.EmailType == right.EmailType &&
                string.Equals(left.From, right.From, StringComparison.Ordinal) &&
                string.Equals(left.Subject, right.Subject, StringComparison.Ordinal) &&
                string.Equals(left.Time, right.Time, StringComparison.Ordinal) &&
                string.Equals(left.Content, right.Content, StringComparison.Ordinal) &&
                string.Equals(left.AirlineId, right.AirlineId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Serves as both a stored inbox and the migration marker record; Persist writes the marker
        /// fields with their defaults.
        /// </summary>
        internal sealed class InboxState
        { public List<InboxMessageDto> Messages { get; set; } = new(); public string LegacyMigratedToUserId { get; set; } = string.Empty; public int LegacyMigrationVersion { get; set; } }

        /// <summary>
        /// A non-empty stored inbox gets its welcome text refreshed, saved only if it changed, then
        /// is rebuilt as tracked messages; a missing or empty one is seeded with the welcome and
        /// saved.
        /// </summary>
        private void LoadEmails()
        {
            if (_store.TryGetValue(_key, out var state) && state.Messages.Count > 0)
            {
                if (RefreshWelcomeMessage(state))
                {
                    _store[_key] = state;
                    if (_store.LastSaveFailed)
                    {
                        throw new IOException("The welcome guide could not be updated in local storage.");
                    }
                }
                // Cleared only after the refresh save succeeds, so a failure leaves _emails as it
                // was for the caller's rollback.
                _emails.Clear();
                _emails.AddRange(state.Messages.Select(m => Track(m.ToMessage())));
            }
            else
            {
                InitializeWelcomeEmail();
                // Persist throws on failure; SetActiveUser catches it and rolls back, while the
                // constructor lets it propagate.
                Persist();
            }
        }

        private void InitializeWelcomeEmail()
        {
            _emails.Clear();
            // Used by ClearEmails and LoadEmails; it always leaves exactly one tracked welcome.
            _emails.Add(Track(CreateWelcomeMessage()));
        }

        private static InboxMessage CreateWelcomeMessage()
        {
            // Created unread and stamped with the current UTC time.
            return new InboxMessage(
                "Melsavio HQ",
                WelcomeEmailSubject,
                DateTime.UtcNow,
                true,
                WelcomeEmailBody,
                EmailType.Regular
            );
        }

        // Overwrites the welcome message's displayed subject/body from the single
        // constants so updating the constants also updates existing users' inboxes.
        // Date, read state and EmailType are never touched. Returns whether anything
        // changed so callers only persist on a real update.
        internal static bool RefreshWelcomeMessage(InboxState state)
        {
            var changed = false;
            // Only messages that pass IsWelcomeMessage are touched; each field is compared
            // ordinally before it is written.
            foreach (var message in state.Messages.Where(IsWelcomeMessage))
            {
                if (!string.Equals(message.Subject, WelcomeEmailSubject, StringComparison.Ordinal))
                {
                    message.Subject = WelcomeEmailSubject;
                    changed = true;
                }
                if (!string.Equals(message.Content, WelcomeEmailBody, StringComparison.Ordinal))
                {
                    message.Content = WelcomeEmailBody;
                    changed = true;
                }
            }
            return changed;
        }

        private InboxMessage Track(InboxMessage message)
        {
            // Detaching first makes Track idempotent, so a message tracked twice still has one
            // handler and saves once per change.
            message.PropertyChanged -= OnMessageChanged;
            message.PropertyChanged += OnMessageChanged;
            return message;
        }

        private void RestoreInMemory(IEnumerable<InboxMessage> messages)
        {
            // The current contents, including anything the failed operation added such as a new
            // welcome, are untracked before the saved messages are re-added.
            foreach (var message in _emails) { message.PropertyChanged -= OnMessageChanged; }
            _emails.Clear();
            _emails.AddRange(messages.Select(Track));
        }

        private void OnMessageChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any IsUnread change on a tracked message, including one made directly by a view,
            // saves the whole inbox; other properties are ignored. A failed save throws out of the
            // property setter.
            if (e.PropertyName == nameof(InboxMessage.IsUnread))
            {
                lock (_inboxGate) { Persist(); }
            }
        }

        private void Persist()
        {
            // Writes the whole active list as a fresh state, replacing what was stored under _key.
            _store[_key] = new InboxState
            {
                Messages = _emails.Select(InboxMessageDto.FromMessage).ToList()
            };
            if (_store.LastSaveFailed)
            {
                throw new IOException("The inbox could not be saved to local storage.");
            }
        }

        private void NotifyEmailsChanged()
        {
            // The delegate is copied so handlers added or removed meanwhile do not affect this
            // call; each handler runs alone, so one that throws does not stop the rest, and only
            // the exception type is logged.
            var handlers = EmailsChanged;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Melsavio] inbox observer failed: " + ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Flat stored form of a message; Time carries the message's LegacyTime text and
        /// ReceivedUtc may be absent in older records.
        /// </summary>
        internal sealed class InboxMessageDto
        {
            public string From { get; set; } = string.Empty;
            public string Subject { get; set; } = string.Empty;
            public string Time { get; set; } = string.Empty;
            public DateTime? ReceivedUtc { get; set; }
            public bool IsUnread { get; set; }
            public string Content { get; set; } = string.Empty;
            public EmailType EmailType { get; set; }
            public string? OfferId { get; set; }
            public string OfferActionStatus { get; set; }
            public string? AirlineId { get; set; }
            public FlightCardInfo? FlightCard { get; set; }
            public DateTime? OfferExpiresUtc { get; set; }
            public OfferCardInfo? OfferCard { get; set; }

            /// <summary>
            /// Copies every stored field; FlightCard and OfferCard are copied as references.
            /// </summary>
            public static InboxMessageDto FromMessage(InboxMessage message) => new()
            {
                From = message.From,
                Subject = message.Subject,
                Time = message.LegacyTime,
                ReceivedUtc = message.ReceivedUtc,
                IsUnread = message.IsUnread,
                Content = message.Content,
                EmailType = message.EmailType,
                OfferId = message.OfferId,
                OfferActionStatus = message.OfferActionStatus,
                AirlineId = message.AirlineId,
                FlightCard = message.FlightCard,
                OfferExpiresUtc = message.OfferExpiresUtc,
                OfferCard = message.OfferCard
            };

            public InboxMessage ToMessage()
            {
                DateTime? received = ReceivedUtc;
                // Older job offers without a received time take three days before expiry, so an
                // expiry at 12:00 on the 10th gives 12:00 on the 7th. The MinValue guard keeps
                // AddDays(-3) in range, and other types stay null.
                if (!received.HasValue)
                {
                    received = EmailType == EmailType.JobOffer &&
                        OfferExpiresUtc is { } expiry &&
                        expiry > DateTime.MinValue.AddDays(3)
                        ? expiry.AddDays(-3)
                        : null;
                }
                // LegacyTime and OfferActionStatus are set in the initializer because the
                // constructor does not take them.
                var message = new InboxMessage(
                    From, Subject, received, IsUnread, Content, EmailType, OfferId, AirlineId, FlightCard,
                    OfferExpiresUtc, OfferCard)
                {
                    LegacyTime = Time,
                    OfferActionStatus = OfferActionStatus
                };
                return message;
            }
        }
    }
}
