/*
 * View model for an event category that can be selected.
 */
namespace Melsavio.ViewModels;

public sealed class EventCategoryViewModel(string id, string name) : ViewModelBase
{
    public string Id { get; } = id;

    public string Name { get; } = name;

    public bool IsFormula1 => Id == "formula-1";

    private bool _selected;

    public bool IsSelected => _selected;

    /// <summary>
    /// IsSelected has no setter, so selection changes only here and is announced under the
    /// IsSelected name.
    /// </summary>
    public void SetSelected(bool value) => SetProperty(ref _selected, value, nameof(IsSelected));
}
