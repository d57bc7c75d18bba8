/*
 * Row model for an aircraft choice list that holds a fixed model, category and range. Its select
 * command passes this row back to a callback supplied by the owner. Setting IsQualified also
 * raises change notices for the opacity and color that derive from it.
 */
using System;
using System.Windows.Input;

namespace Melsavio.ViewModels;

public sealed class AircraftPickerItem : ViewModelBase
{
    private bool _isQualified;
    private string _statusText = "";

    public AircraftPickerItem(string model, string category, int rangeNm, Action<AircraftPickerItem> selectAircraft)
    {
        Model = model;
        Category = category;
        RangeNm = rangeNm;
        SelectCommand = new RelayCommand(() => selectAircraft(this));
    }

    public string Model { get; }
    public string Category { get; }
    public int RangeNm { get; }
    /// <summary>
    /// N0 follows the current culture, so a range of 12500 shows as "12,500 nm max" where commas
    /// group thousands.
    /// </summary>
    public string RangeDisplay => $"{RangeNm:N0} nm max";
    public ICommand SelectCommand { get; }

    public bool IsQualified
    {
        get => _isQualified;
        set
        {
            if (SetProperty(ref _isQualified, value))
            {
                OnPropertyChanged(nameof(RowOpacity));
                OnPropertyChanged(nameof(StatusColor));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Unqualified rows stay visible but are dimmed to 0.42 opacity.
    /// </summary>
    public double RowOpacity => IsQualified ? 1 : 0.42;
    public string StatusColor => IsQualified ? "#B6D9FC" : "#81899B";
}
