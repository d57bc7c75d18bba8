/*
 * Fetches weather briefings for a list of ICAO codes in one call, keyed by string.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IAviationWeatherService
{
    Task<IReadOnlyDictionary<string, AirportBriefing>> GetBriefingsAsync(IReadOnlyList<string> icaos, CancellationToken ct = default);
}
