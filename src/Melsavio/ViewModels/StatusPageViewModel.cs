/*
 * Immutable data for a full-page status notice. The short constructor gives no actions, and the
 * long one lets either action be omitted.
 */
using System.Windows.Input;

namespace Melsavio.ViewModels;

// A full-page notice (loading, offline, recovery, errors) with up to two actions.
public sealed class StatusPageViewModel : ViewModelBase
{
    public StatusPageViewModel(string title, string message)
        : this(title, message, null, null, null, null)
    {
    }

    public StatusPageViewModel(string title, string message,
        string? primaryActionLabel, ICommand? primaryActionCommand,
        string? secondaryActionLabel, ICommand? secondaryActionCommand)
    {
        Title = title;
        Message = message;
        // Missing labels become empty strings so bindings never see null. Whether an action shows
        // depends on its command, not on its label.
        PrimaryActionLabel = primaryActionLabel ?? string.Empty;
        PrimaryActionCommand = primaryActionCommand;
        SecondaryActionLabel = secondaryActionLabel ?? string.Empty;
        SecondaryActionCommand = secondaryActionCommand;
    }

    public string Title { get; }
    public string Message { get; }
    public string PrimaryActionLabel { get; }
    public ICommand? PrimaryActionCommand { get; }
    public string SecondaryActionLabel { get; }
    public ICommand? SecondaryActionCommand { get; }
    public bool HasPrimaryAction => PrimaryActionCommand is not null;
    public bool HasSecondaryAction => SecondaryActionCommand is not null;
    /// <summary>
    /// False only when both commands are null.
    /// </summary>
    public bool HasActions => HasPrimaryAction || HasSecondaryAction;
}
