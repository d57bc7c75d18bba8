/*
 * Tries to fetch a background image for an airport, cancellably, and returns an
 * AirportImageResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IAirportImageService
{
    Task<AirportImageResult> TryGetBackgroundAsync(Airport airport, CancellationToken ct = default);
}
