/*
 * Manages the inbox: lists messages, marks them read and sets an offer's action status. Sends
 * job-application, promotion, commendation, warning and job-offer emails per user ID.
 * EmailsChanged notifies listeners, SetActiveUser picks the user and ClearEmails empties the
 * inbox. Push-token reconciliation and the subscriber check run asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.ViewModels;

namespace Melsavio.Services;

public interface IEmailService
{
    event Action? EmailsChanged;

    List<InboxMessage> GetAllEmails();
    void MarkRead(InboxMessage message);
    void SetOfferActionStatus(InboxMessage message, string status);
    Task SendJobApplicationResultAsync(string userId, string airlineName, bool accepted, string pilotLevel, string? airlineId = null);
    Task SendPromotionEmailAsync(string userId, string newRank);
    Task SendCommendationEmailAsync(string userId, string flightInfo, FlightCardInfo? flight = null);
    Task SendWarningEmailAsync(string userId, string flightRef, string reason, FlightCardInfo? flight = null);
    Task SendJobOfferEmailAsync(string userId, JobOffer offer);
    void ClearEmails();
    void SetActiveUser(string userId);
    Task ReconcileStoredPushTokenAsync(string? pushToken, string userId);
    Task<bool> IsManagedEmailSubscriberAsync();
}
