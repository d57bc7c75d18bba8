/*
 * Attaches a pointer-press handler to any control whose Command is set, and runs the command only
 * when the press started on that control itself.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Melsavio.Controls;

// controls:LightDismiss.Command on a modal scrim: a press on the scrim itself
// (not on the dialog above it) runs the command, usually "close".
public sealed class LightDismiss : AvaloniaObject
{
    public static readonly AttachedProperty<ICommand?> CommandProperty =
        AvaloniaProperty.RegisterAttached<LightDismiss, Control, ICommand?>("Command");

    static LightDismiss()
    {
        CommandProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            // Removing before adding keeps at most one handler per control when the command is
            // replaced. Setting the command to null leaves the handler detached.
            control.PointerPressed -= OnPointerPressed;
            if (e.NewValue is not null) control.PointerPressed += OnPointerPressed;
        });
    }

    public static void SetCommand(Control control, ICommand? value) => control.SetValue(CommandProperty, value);
    public static ICommand? GetCommand(Control control) => control.GetValue(CommandProperty);

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press inside a child, such as the dialog, bubbles up here with that child as Source,
        // so it is ignored.
        if (sender is not Control control || !ReferenceEquals(e.Source, control)) return;
        var command = GetCommand(control);
        if (command?.CanExecute(null) != true) return;
        command.Execute(null);
        // Handled is set only when the command actually ran, so a press the command refuses keeps
        // bubbling.
        e.Handled = true;
    }
}
