/*
 * Builds a rounded card in code that shows a title, a summary, three count badges, a status line
 * and an apply button. The summary and badges bind to the DataContext the card inherits. The
 * status line, button command and busy flag bind through WindowBinding to the DataContext of the
 * enclosing Window. Each localized value goes through SetLocalized, which either binds it or sets
 * it, depending on what the extension returns.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Melsavio.Controls;

namespace Melsavio.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_19
    {
        public static object Build_16(IServiceProvider provider)
        {
            var title = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontSize = 15,
                FontWeight = FontWeight.SemiBold
            };
            // ProvideValue may return a binding or a fixed value, and SetLocalized applies either
            // one, so every localized property goes through it.
            SetLocalized(title, TextBlock.TextProperty,
                new LocalizedTextExtension("Text_3ca3bd733b03ab61").ProvideValue(provider));

            var summary = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF9AA0A6),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            // The relative path DisplaySummary resolves against the card's own DataContext, not
            // the window's.
            SetLocalized(summary, TextBlock.TextProperty,
                new LocalizedBindingExtension(new Binding("DisplaySummary")).ProvideValue(provider));

            var header = new StackPanel { Spacing = 4 };
            header.Children.Add(title);
            header.Children.Add(summary);

            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // Each badge binds one count from the card's DataContext, and StringFormat puts the
            // value at {0}. For example, an AddedRoutes value of 3 formats as "+3 added".
            badges.Children.Add(CreateBadge(provider, "AddedRoutes", "+{0} added"));
            badges.Children.Add(CreateBadge(provider, "ChangedRoutes", "{0} changed"));
            badges.Children.Add(CreateBadge(provider, "RemovedRoutes", "-{0} removed"));

            var status = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF9AA0A6),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            SetLocalized(status, TextBlock.TextProperty,
                new LocalizedBindingExtension(WindowBinding("RouteUpdateStatus")).ProvideValue(provider));
            // A second Binding instance is needed here because its Converter must affect only
            // visibility, not the displayed text.
            var statusVisibility = WindowBinding("RouteUpdateStatus");
            // IsNotNullOrEmpty hides the status line while RouteUpdateStatus is null or empty.
            statusVisibility.Converter = StringConverters.IsNotNullOrEmpty;
            status.Bind(Visual.IsVisibleProperty, statusVisibility);

            var applyButton = new Button
            {
                Padding = new Thickness(16, 10, 16, 10),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            SetLocalized(applyButton, ContentControl.ContentProperty,
                new LocalizedTextExtension("Text_c1c1009d3f37ec05").ProvideValue(provider));
            applyButton.Bind(Button.CommandProperty, WindowBinding("ApplyRouteUpdateCommand"));
            applyButton.Classes.Add("button-primary");
            var notBusy = WindowBinding("IsRouteUpdateBusy");
            // Not inverts IsRouteUpdateBusy, so the button is disabled while an update is busy and
            // enabled otherwise.
            notBusy.Converter = BoolConverters.Not;
            applyButton.Bind(InputElement.IsEnabledProperty, notBusy);

            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(header);
            content.Children.Add(badges);
            content.Children.Add(status);
            content.Children.Add(applyButton);

            return new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF0D111A),
                BorderBrush = new ImmutableSolidColorBrush(0xFF243248),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14),
                Child = content
            };
        }

        /// <summary>
        /// Wraps one formatted count in a pill-shaped border.
        /// </summary>
        private static Border CreateBadge(IServiceProvider provider, string path, string format)
        {
            var text = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFB6D9FC),
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            SetLocalized(text, TextBlock.TextProperty,
                new LocalizedBindingExtension(new Binding(path) { StringFormat = format }).ProvideValue(provider));

            return new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF132235),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 5, 9, 5),
                Child = text
            };
        }

        /// <summary>
        /// Reads the given path from the DataContext of the nearest Window ancestor. It only
        /// resolves once the control sits under a Window.
        /// </summary>
        private static Binding WindowBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            };
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, object value)
        {
            // An IBinding is attached so that later value changes keep flowing. Any other value is
            // set once as a local value.
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
