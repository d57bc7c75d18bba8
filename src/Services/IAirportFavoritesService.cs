/*
 * Favorite airports as code strings: a synchronous cached read, plus cancellable async refresh and
 * save.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melsavio.Services;

public interface IAirportFavoritesService
{
    IReadOnlyList<string> GetCachedFavorites();
    Task<IReadOnlyList<string>> RefreshAsync(CancellationToken ct = default);
    Task SaveAsync(IEnumerable<string> airportCodes, CancellationToken ct = default);
}
