/*
 * Represents one country entry in a selectable list; its toggle command flips IsSelected, and
 * SetProperty notifies bindings of the change.
 */
using System.Text.Json;
using System.Windows.Input;
using Melsavio.Services;
using Melsavio.Models;

namespace Melsavio.ViewModels;

public class CountryOption : ViewModelBase
{
    private bool _isSelected;

    public CountryOption()
    {
        ToggleCommand = new RelayCommand(() => IsSelected = !IsSelected);
    }

    public string Name { get; set; } = string.Empty;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
    public ICommand ToggleCommand { get; }
}
