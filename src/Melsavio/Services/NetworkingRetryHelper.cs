/*
 * Mutable data holder pairing a performed flag, an optional JobOffer, and a credit count.
 */
using Melsavio.Models;

namespace Melsavio.Services;

public class NetworkingRetryResult
{
    public bool         Performed        { get; set; }
    /// <summary>
    /// Defaults to null until a caller assigns an offer.
    /// </summary>
    public JobOffer?    NewOffer         { get; set; }
    public int          RemainingCredits { get; set; }
}
