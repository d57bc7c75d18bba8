/*
 * Row model that wraps an Airport for a searchable picker, with display strings derived from the
 * airport's codes and place. The favorite flag starts from the constructor value. Its toggle
 * command hands this row to a callback supplied by the owner, which decides the new state. Setting
 * IsFavorite refreshes the star's color and opacity.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Melsavio.Models;

namespace Melsavio.ViewModels;

public sealed class AirportPickerItem : ViewModelBase
{
    private bool _isFavorite;

    public AirportPickerItem(Airport airport, bool isFavorite, Action<AirportPickerItem> toggleFavorite)
    {
        Airport = airport;
        _isFavorite = isFavorite;
        ToggleFavoriteCommand = new RelayCommand(() => toggleFavorite(this));
    }

    public Airport Airport { get; }
    public string IcaoCode => Airport.IcaoCode;
    public string IataCode => Airport.IataCode;
    public string Name => Airport.Name;
    public string City => Airport.City;
    public string Country => Airport.Country;
    /// <summary>
    /// With a blank IATA code only the ICAO code shows; otherwise both show, as "ABCD/XYZ".
    /// </summary>
    public string CodeDisplay => string.IsNullOrWhiteSpace(IataCode) ? IcaoCode : $"{IcaoCode}/{IataCode}";

    /// <summary>
    /// Blank parts are dropped, so a missing city gives just the country with no stray separator.
    /// </summary>
    public string LocationDisplay =>
        string.Join(" · ", new[] { City, Country }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Everything is lowercased for case-insensitive matching; blank fields only leave extra
    /// spaces.
    /// </summary>
    public string SearchIndex =>
        $"{IcaoCode} {IataCode} {Name} {City} {Country}".ToLowerInvariant();

    public ICommand ToggleFavoriteCommand { get; }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (SetProperty(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(FavoriteStarColor));
                OnPropertyChanged(nameof(FavoriteStarOpacity));
            }
        }
    }

    public string FavoriteStarColor => IsFavorite ? "#B6D9FC" : "#657083";
    public double FavoriteStarOpacity => IsFavorite ? 1 : 0.58;
}
