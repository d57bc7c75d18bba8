/*
 * Holds one airline and its routes for the profile page. LoadAsync fetches them through the
 * airline service, and the setter re-raises LogoUri and Routes so their bindings refresh together.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>One airline's profile: the airline with its routes, and its logo.</summary>
public sealed class AirlineProfileViewModel : ViewModelBase
{
    private readonly IAirlineService _airlineService;
    private readonly IAirlineLogoService _airlineLogoService;
    private Airline? _airline;

    public AirlineProfileViewModel(IAirlineService airlineService, IAirlineLogoService airlineLogoService)
    {
        _airlineService = airlineService;
        _airlineLogoService = airlineLogoService;
    }

    public Airline? Airline
    {
        get => _airline;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications fire only on a real change.
            if (!SetProperty(ref _airline, value)) return;
            OnPropertyChanged(nameof(LogoUri));
            OnPropertyChanged(nameof(Routes));
        }
    }

    public string LogoUri => Airline == null ? string.Empty : _airlineLogoService.GetAirlineLogoUri(Airline.LogoCode);

    /// <summary>
    /// A null airline, or one with null routes, yields an empty list rather than null.
    /// </summary>
    public IReadOnlyList<Route> Routes => Airline?.Routes ?? new List<Route>();

    public async Task LoadAsync(string airlineId)
    {
        Airline = await _airlineService.GetAirlineWithRoutesAsync(airlineId);
    }
}
