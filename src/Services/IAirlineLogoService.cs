/*
 * Resolves an airline ID to a logo path or URI, or checks whether a logo exists.
 */
namespace Melsavio.Services;

public interface IAirlineLogoService
{
    string GetAirlineLogoPath(string airlineId);
    bool HasAirlineLogo(string airlineId);
    string GetAirlineLogoUri(string airlineId);
}
