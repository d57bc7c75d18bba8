/*
 * Each query resolves the airline id through AirlineLogoAssetResolver.TryResolve, and a failed
 * resolve gives an empty string or false.
 */
namespace Melsavio.Services;

/// <summary>Airline logos bundled with the app (see <see cref="AirlineLogoAssetResolver"/>).</summary>
public sealed class AirlineLogoService : IAirlineLogoService
{
    /// <summary>
    /// AbsolutePath keeps only the path part of the resolved URI, whereas GetAirlineLogoUri returns
    /// the whole URI text.
    /// </summary>
    public string GetAirlineLogoPath(string airlineId) =>
        AirlineLogoAssetResolver.TryResolve(airlineId, out var logo) ? logo.Uri.AbsolutePath : string.Empty;

    public bool HasAirlineLogo(string airlineId) =>
        AirlineLogoAssetResolver.TryResolve(airlineId, out _);

    public string GetAirlineLogoUri(string airlineId) =>
        AirlineLogoAssetResolver.TryResolve(airlineId, out var logo) ? logo.Uri.ToString() : string.Empty;
}
