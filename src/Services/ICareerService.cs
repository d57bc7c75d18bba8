/*
 * Career operations on a User: handling completed flights, accepting or declining offers by ID,
 * pruning expired offers and retrying networking with an airline.
 */
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface ICareerService
{
    Task OnFlightCompletedAsync(User user, Flight flight);
    Task<bool> AcceptOfferAsync(User user, string offerId);
    Task<NetworkingRetryResult> NetworkingRetryAsync(User user, Airline airline);
    Task DeclineOfferAsync(User user, string offerId);
    void PruneExpiredOffers(User user);
}
