/*
 * Builds a centered status page in code: a padded border holding a narrow vertical column with a
 * title, a message and a row of up to two action buttons. Title, message and button labels go
 * through ApplyLocalized, which wraps a plain path binding in LocalizedBindingExtension. Commands
 * and the visibility of the action row and of each button are bound to data-context properties.
 * Build_14 hands back the finished root border, and only the service provider passes between the
 * two methods.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Melsavio.Controls;

namespace Melsavio.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_19
        {
            /// <summary>
            /// Each ApplyLocalized call gets serviceProvider so the extension can resolve its
            /// values in the same context the caller built the page in.
            /// </summary>
            public static object Build_14(IServiceProvider serviceProvider)
            {
                var root = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFF05060F),
                    Padding = new Thickness(32d, 32d, 32d, 32d)
                };

                // MaxWidth caps the column at 680 units, so in a wide window the title and message
                // wrap inside a centered block instead of stretching across it.
                var content = new StackPanel
                {
                    MaxWidth = 680d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 12d
                };
                root.Child = content;

                // Children are added in the order they stack: title, then message, then the action
                // row.
                var title = new TextBlock();
                content.Children.Add(title);
                ApplyLocalized(title, TextBlock.TextProperty, "Title", serviceProvider);
                title.Foreground = new ImmutableSolidColorBrush(0xFFEEF6FF);
                title.FontSize = 28d;
                title.FontWeight = FontWeight.SemiBold;
                title.TextAlignment = TextAlignment.Center;
                title.TextWrapping = TextWrapping.Wrap;

                var message = new TextBlock();
                content.Children.Add(message);
                ApplyLocalized(message, TextBlock.TextProperty, "Message", serviceProvider);
                message.Foreground = new ImmutableSolidColorBrush(0xFF8F9BAE);
                message.FontSize = 15d;
                message.LineHeight = 22d;
                message.TextAlignment = TextAlignment.Center;
                message.TextWrapping = TextWrapping.Wrap;

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 10d,
                    Margin = new Thickness(0d, 8d, 0d, 0d)
                };
                content.Children.Add(actions);
                // The row's binding hides both buttons at once when HasActions is false, so a
                // button appears only when HasActions and its own flag are both true.
                actions.Bind(Visual.IsVisibleProperty, new Binding("HasActions"));

                var primary = new Button();
                actions.Children.Add(primary);
                primary.Classes.Add("button-primary");
                ApplyLocalized(primary, ContentControl.ContentProperty, "PrimaryActionLabel", serviceProvider);
                primary.Bind(Button.CommandProperty, new Binding("PrimaryActionCommand"));
                primary.Bind(Visual.IsVisibleProperty, new Binding("HasPrimaryAction"));

                var secondary = new Button();
                actions.Children.Add(secondary);
                secondary.Classes.Add("button-secondary");
                ApplyLocalized(secondary, ContentControl.ContentProperty, "SecondaryActionLabel", serviceProvider);
                secondary.Bind(Button.CommandProperty, new Binding("SecondaryActionCommand"));
                secondary.Bind(Visual.IsVisibleProperty, new Binding("HasSecondaryAction"));

                return root;
            }

            private static void ApplyLocalized(AvaloniaObject target, AvaloniaProperty property, string path, IServiceProvider serviceProvider)
            {
                // ProvideValue may return either a binding or a ready value, and the branch below
                // handles both.
                object value = new LocalizedBindingExtension(new Binding(path)).ProvideValue(serviceProvider);
                if (value is IBinding binding)
                {
                    // Binding keeps the property updated as the source changes.
                    target.Bind(property, binding);
                }
                else
                {
                    // A non-binding result is applied once and won't follow later changes.
                    target.SetValue(property, value);
                }
            }
        }
    }
}
