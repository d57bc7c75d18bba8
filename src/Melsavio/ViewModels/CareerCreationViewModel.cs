/*
 * Drives the two-step career setup: the pilot picks a starter airline, then signs an offer letter,
 * which raises CareerCreated with the chosen airline. The view model first fills its starter list
 * from local airline data, then, when a service is given, replaces it in the background with the
 * service's list. StarterAirlineOption wraps each airline with precomputed fleet text and a route
 * preview. The full starter list is kept privately; the search text and country filter rebuild the
 * bound collection from it, and the country list is rebuilt whenever the full list is swapped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Melsavio.Models;
using Melsavio.Services;

namespace Melsavio.ViewModels;

/// <summary>
/// Event payload raised once the offer is signed; BeginCareer fills AirlineId with the selected
/// airline's StableKey.
/// </summary>
public class CareerCreationResult : EventArgs
{
    public string Username { get; }
    public string AirlineId { get; }
    /// <summary>The airline selected during account creation.</summary>
    public Airline? Airline { get; }
    /// <summary>ICAO code of the selected airline, when known.</summary>
    public string? AirlineIcao => Airline?.IcaoCode;
    /// <summary>The simulator chosen for the career, when one was chosen.</summary>
    public string? Simulator { get; init; }
    public CareerCreationResult(string username, string airlineId, Airline? airline = null) { Username = username; AirlineId = airlineId; Airline = airline; }
}

/// <summary>A 1★ (Uncertified) airline card with its display details.</summary>
public class StarterAirlineOption
{
    public Airline Airline { get; }

    /// <summary>
    /// Fleet text and routes are computed once here and held in get-only properties, so later
    /// changes to the airline's data do not reach the card. With no fleet families, both fleet
    /// strings fall back to the same notice; otherwise the summary counts families, so three
    /// families give "3 aircraft".
    /// </summary>
    public StarterAirlineOption(Airline airline)
    {
        Airline = airline;
        FleetFamilies = AirlineFleets.GetFamilyNames(airline.StableKey, airline.Id);
        FleetDetail = FleetFamilies.Count == 0 ? "Fleet information unavailable" : string.Join(" · ", FleetFamilies);
        FleetSummary = FleetFamilies.Count == 0 ? "Fleet information unavailable" : $"{FleetFamilies.Count} aircraft";
        // Routes already attached to the airline are used when present; only an empty list
        // triggers a lookup through the shared routes service.
        Routes = BuildRoutePreview(airline, airline.Routes.Count > 0 ? airline.Routes : RouteService.Value.GetRoutesForAirline(airline.StableKey, airline.Id));
    }

    public string Id => Airline.Id;
    public string StableKey => Airline.StableKey;
    public string LogoCode => Airline.LogoCode;
    public string Name => Airline.Name;
    public string Flag => Airline.CountryFlag;
    public string Country => Airline.CountryName;
    public string Description => string.IsNullOrWhiteSpace(Airline.Description)
        ? "Budget carrier. Everyone starts somewhere."
        : Airline.Description;

    public string FleetSummary { get; }
    public IReadOnlyList<string> FleetFamilies { get; }
    public string FleetDetail { get; }
    public IReadOnlyList<Models.Route> Routes { get; }
    public string RoutesSummary => Routes.Count == 1 ? "1 route" : $"{Routes.Count:N0} routes";
    public bool HasRoutes => Routes.Count > 0;

    /// <summary>
    /// One routes service instance is created lazily on first need and then shared by every option.
    /// </summary>
    private static readonly Lazy<AirlineRoutesService> RouteService = new(() => new AirlineRoutesService());

    // The picker shows a single 1–5 star row.
    private int StarCount => Math.Clamp((int)Airline.StarRating, 1, 5);
    /// <summary>
    /// StarCount clamps the rating's integer value into 1–5, so filled plus empty always makes five
    /// symbols; a value of 0 shows one filled and four empty.
    /// </summary>
    public string FilledStars => new('★', StarCount);
    public string EmptyStars => new('☆', 5 - StarCount);
    public string StarsDescription => $"{StarCount} of 5 stars";

    /// <summary>
    /// Keeps only non-archive routes the airline's fleet can fly, checked both for the route's
    /// listed aircraft type (if any) and with no type, then takes the network's forward legs. Legs
    /// are grouped by their airport pair in ordinal order, so AAA→BBB and BBB→AAA share the key
    /// (AAA, BBB) and only the first survives. Each survivor becomes a new Route that copies the
    /// leg's airports, distance and duration plus the source route's details, sorted by departure
    /// and then arrival.
    /// </summary>
    internal static IReadOnlyList<Models.Route> BuildRoutePreview(Airline airline, System.Collections.Generic.IEnumerable<Models.Route> routes) =>
        new RosterRouteNetwork(routes.Where(route =>
            !route.IsArchiveRoute
            && AirlineFleets.HasFleet(airline.StableKey, airline.Id)
            && (string.IsNullOrWhiteSpace(route.AircraftType)
                || AirlineFleets.CanOperateRoute(airline.StableKey, airline.Id, route.Distance, route.DepartureAirport, route.ArrivalAirport, route.AircraftType))
            && AirlineFleets.CanOperateRoute(airline.StableKey, airline.Id, route.Distance, route.DepartureAirport, route.ArrivalAirport, null))).Legs
            .Where(leg => !leg.IsReverse)
            .GroupBy(leg => string.CompareOrdinal(leg.Departure, leg.Arrival) < 0
                ? (leg.Departure, leg.Arrival)
                : (leg.Arrival, leg.Departure))
            .Select(group => group.First())
            .Select(leg => new Models.Route
            {
                Id = leg.Source.Id,
                DepartureAirport = leg.Departure,
                ArrivalAirport = leg.Arrival,
                DepartureCity = leg.Source.DepartureCity,
                ArrivalCity = leg.Source.ArrivalCity,
                FlightNumber = leg.Source.FlightNumber,
                AircraftType = leg.Source.AircraftType,
                OperatorCode = leg.Source.OperatorCode,
                OperatingDays = leg.Source.OperatingDays,
                Distance = leg.Distance,
                FlightDuration = leg.Duration
            })
            .OrderBy(route => route.DepartureAirport, StringComparer.Ordinal)
            .ThenBy(route => route.ArrivalAirport, StringComparer.Ordinal)
            .ToArray();
}

public class CareerCreationViewModel : ViewModelBase
{
    /// <summary>
    /// 1★ starter airlines, filterable by name and country.
    /// </summary>
    public ObservableCollection<StarterAirlineOption> StarterAirlines { get; } = new();
    /// <summary>
    /// Unfiltered source for StarterAirlines; it is only ever replaced as a whole, and every filter
    /// change rebuilds the bound collection from it.
    /// </summary>
    private List<StarterAirlineOption> _allStarters = new();

    public ObservableCollection<string> Countries { get; } = new() { AllCountries };
    public const string AllCountries = "All countries";

    private string _airlineSearch = string.Empty;
    public string AirlineSearch
    {
        get => _airlineSearch;
        set { if (SetProperty(ref _airlineSearch, value)) RefreshStarterList(); }
    }

    private string _selectedCountry = AllCountries;
    public string SelectedCountry
    {
        get => _selectedCountry;
        // Null is ignored, so a binding that clears its selection leaves the current filter as it
        // is.
        set { if (value != null && SetProperty(ref _selectedCountry, value)) RefreshStarterList(); }
    }

    /// <summary>
    /// Updates the bound Countries collection in place toward "All countries" followed by distinct,
    /// culture-sorted country names, rather than replacing the collection.
    /// </summary>
    private void RebuildCountries()
    {
        var ordered = new List<string> { AllCountries };
        ordered.AddRange(_allStarters.Select(o => o.Country)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));
        // Walking both lists, a mismatch inserts the wanted name instead of overwriting, and
        // leftovers are trimmed afterwards. Example: [All, A, C] toward [All, B, C] becomes [All,
        // B, A, C], then [All, B, C, A, C], then is trimmed to [All, B, C].
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i >= Countries.Count) Countries.Add(ordered[i]);
            else if (!string.Equals(Countries[i], ordered[i], StringComparison.Ordinal)) Countries.Insert(i, ordered[i]);
        }
        while (Countries.Count > ordered.Count) Countries.RemoveAt(Countries.Count - 1);
        // If the selected country vanished, resetting to "All countries" goes through the setter,
        // which itself refreshes the starter list.
        if (!ordered.Contains(_selectedCountry, StringComparer.OrdinalIgnoreCase)) SelectedCountry = AllCountries;
    }

    private void RefreshStarterList()
    {
        // The search text is trimmed, and an empty query matches every name; the country test
        // ignores case, except for the "All countries" sentinel, which must match exactly.
        var q = (_airlineSearch ?? "").Trim();
        StarterAirlines.Clear();
        foreach (var o in _allStarters.Where(o =>
            (q.Length == 0 || o.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) &&
            (_selectedCountry == AllCountries || string.Equals(o.Country, _selectedCountry, StringComparison.OrdinalIgnoreCase))))
            StarterAirlines.Add(o);
    }

    public CareerCreationViewModel(string username, string userId, IAirlineService? airlineService = null)
    {
        // An unconfirmed username throws before any state is built; the canonical form returned by
        // the policy, not the raw argument, becomes Username.
        if (!UsernamePolicy.TryValidateCanonical(username, userId, out var canonical, out _))
            throw new ArgumentException("A server-confirmed username is required before career creation.", nameof(username));
        Username = canonical;
        // Seed with local 1★ data; replace with full list if service succeeds.
        _allStarters = Models.Airline.GetAllAirlines()
            .Where(a => a.StarRating == AirlineStarRating.OneStar)
            .OrderBy(a => a.Name)
            .Select(a => new StarterAirlineOption(a))
            .ToList();
        // Rebuilding countries first lets any filter reset happen before the final refresh fills
        // StarterAirlines.
        RebuildCountries();
        RefreshStarterList();
        // The load is not awaited, so the constructor returns with the local list and the service
        // list arrives later.
        if (airlineService != null) _ = LoadStartersAsync(airlineService);

        SelectAirlineCommand = new RelayCommand<StarterAirlineOption>(a =>
        {
            // Selection is locked once signing starts or the contract is signed; a valid pick
            // moves straight to the contract step.
            if (a == null || IsSigning || IsSigned) return;
            SelectedAirline = a;
            Step = CreationStep.Contract;
        });
        BackCommand = new RelayCommand(GoBack);
        SignCommand = new RelayCommand(BeginCareer);
    }

    private async Task LoadStartersAsync(IAirlineService svc)
    {
        try
        {
            // Fetching, filtering and wrapping run on a pool thread, so the per-airline fleet and
            // route work in StarterAirlineOption stays off the UI thread. Unlike the local seed,
            // this path also drops historic-archive airlines.
            var starters = await Task.Run(async () => (await svc.GetAllAirlinesAsync())
                .Where(a => !a.IsHistoricArchive && a.StarRating == AirlineStarRating.OneStar)
                .OrderBy(a => a.Name)
                .Select(a => new StarterAirlineOption(a))
                .ToList());
            // An empty result keeps the local list rather than leaving the picker with no
            // airlines.
            if (starters.Count == 0) return;
            // The swap and both rebuilds touch bound collections, so they run on the UI thread;
            // any exception in this method is swallowed and the local list stays.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                _allStarters = starters;
                RebuildCountries();
                RefreshStarterList();
            });
        }
        catch { /* keep local Uncertified list */ }
    }

    public CreationStep Step
    {
        get => _step;
        set
        {
            // The dependent step flags and the hint are announced only when the step really
            // changes.
            if (!SetProperty(ref _step, value)) return;
            OnPropertyChanged(nameof(IsChooseAirlineStep));
            OnPropertyChanged(nameof(IsContractStep));
            OnPropertyChanged(nameof(StepHint));
        }
    }
    private CreationStep _step = CreationStep.ChooseAirline;

    public bool IsChooseAirlineStep => Step == CreationStep.ChooseAirline;
    public bool IsContractStep => Step == CreationStep.Contract;

    /// <summary>
    /// Any step other than ChooseAirline shows the second-step hint.
    /// </summary>
    public string StepHint => Step switch
    {
        CreationStep.ChooseAirline => "Step 1 of 2 · Your first airline",
        _ => "Step 2 of 2 · Your offer letter",
    };

    public bool IsSigning
    {
        get => _isSigning;
        set => SetProperty(ref _isSigning, value);
    }
    private bool _isSigning;

    /// <summary>Selected Airline.Id.</summary>
    public string SelectedAirlineId => SelectedAirline?.Id ?? "";

    public string SelectedAirlineLogoCode => SelectedAirline?.LogoCode ?? "";

    /// <summary>Server-confirmed, immutable pilot name supplied by the caller.</summary>
    public string Username { get; }

    public StarterAirlineOption? SelectedAirline
    {
        get => _selectedAirline;
        set
        {
            if (!SetProperty(ref _selectedAirline, value)) return;
            OnPropertyChanged(nameof(ContractAirlineName));
            OnPropertyChanged(nameof(ContractAirlineFlag));
            OnPropertyChanged(nameof(SelectedAirlineId));
            OnPropertyChanged(nameof(SelectedAirlineLogoCode));
        }
    }
    private StarterAirlineOption? _selectedAirline;

    public bool IsSigned
    {
        get => _isSigned;
        set => SetProperty(ref _isSigned, value);
    }
    private bool _isSigned;

    public string PilotUsername => Username;
    public string ContractAirlineName => SelectedAirline?.Name ?? "";
    public string ContractAirlineFlag => SelectedAirline?.Flag ?? "";
    /// <summary>
    /// Recomputed on every read from the local clock, in a fixed month-day-year pattern.
    /// </summary>
    public string ContractDate => DateTime.Now.ToString("MMMM d, yyyy");

    public ICommand SelectAirlineCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand SignCommand { get; }

    public event EventHandler<CareerCreationResult>? CareerCreated;

    // ── Actions ───────────────────────────────────────────────────────────────

    private void GoBack()
    {
        if (IsSigning || IsSigned) return;
        // Going back only acts on the contract step, returning to the airline list while
        // SelectedAirline keeps its value; on the first step the command does nothing.
        if (Step == CreationStep.Contract)
        {
            IsSigned = false;
            Step = CreationStep.ChooseAirline;
            return;
        }
    }

    private void BeginCareer()
    {
        // IsSigned is set before CareerCreated is raised, so a repeated sign command, including
        // one from inside a handler, returns early and cannot raise the event again while IsSigned
        // stays true.
        if (SelectedAirline == null || IsSigned) return;
        IsSigned = true;
        CareerCreated?.Invoke(this,
            new CareerCreationResult(Username, SelectedAirline.StableKey, SelectedAirline.Airline));
    }
}
