/*
 * Builds two Avalonia control trees in code: a card for a pending route update and a two-column
 * row pairing a glyph with wrapping text. Each builder creates new controls on every call and
 * shares no state with the other. Localized text comes from extensions whose ProvideValue receives
 * the caller's service provider, and every result passes through AssignValue. That helper either
 * binds the property or sets it once, so static text and live bindings go through the same path.
 * Plain bindings read the template's own DataContext, while paths starting with $parent[Window]
 * read the enclosing Window's DataContext.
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
        /// <summary>
        /// Relative paths such as DisplaySummary and AddedRoutes resolve against the card's
        /// DataContext. The $parent[Window] paths resolve only once the card sits inside a Window,
        /// so their target must be present in the window-level context.
        /// </summary>
        public static object Build_18(IServiceProvider serviceProvider)
        {
            var titleText = new TextBlock
                            {
                                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                FontSize = 15.0,
                                FontWeight = FontWeight.SemiBold
                            };
            // The extension may yield either a fixed value or a binding, and AssignValue decides
            // whether to set it or bind it.
            AssignValue(titleText, TextBlock.TextProperty, new LocalizedTextExtension("Text_3ca3bd733b03ab61").ProvideValue(serviceProvider));

            var summaryText = new TextBlock
                              {
                                  Foreground = new ImmutableSolidColorBrush(0xFF9AA0A6),
                                  FontSize = 13.0,
                                  TextWrapping = TextWrapping.Wrap
                              };
            AssignValue(summaryText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("DisplaySummary")).ProvideValue(serviceProvider));

            // The title sits over the wrapping summary with 4 units between them. This pair forms
            // the first row of the card.
            var headerPanel = new StackPanel { Spacing = 4.0 };
            headerPanel.Children.Add(titleText);
            headerPanel.Children.Add(summaryText);

            var addedText = new TextBlock
                            {
                                Foreground = new ImmutableSolidColorBrush(0xFFB6D9FC),
                                FontSize = 12.0,
                                FontWeight = FontWeight.Bold
                            };
            // StringFormat wraps the count: an AddedRoutes of 3 shows "+3 added". A count of 0
            // shows "+0 added", because none of the badges has a visibility binding.
            AssignValue(addedText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("AddedRoutes") { StringFormat = "+{0} added" }).ProvideValue(serviceProvider));
            var addedBadge = new Border
                             {
                                 Background = new ImmutableSolidColorBrush(0xFF132235),
                                 CornerRadius = new CornerRadius(999.0, 999.0, 999.0, 999.0),
                                 Padding = new Thickness(9.0, 5.0, 9.0, 5.0),
                                 Child = addedText
                             };

            var changedText = new TextBlock
                              {
                                  Foreground = new ImmutableSolidColorBrush(0xFFB6D9FC),
                                  FontSize = 12.0,
                                  FontWeight = FontWeight.Bold
                              };
            // With ChangedRoutes at 2 this reads "2 changed". The badge styling matches the other
            // two badges.
            AssignValue(changedText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("ChangedRoutes") { StringFormat = "{0} changed" }).ProvideValue(serviceProvider));
            var changedBadge = new Border
                               {
                                   Background = new ImmutableSolidColorBrush(0xFF132235),
                                   CornerRadius = new CornerRadius(999.0, 999.0, 999.0, 999.0),
                                   Padding = new Thickness(9.0, 5.0, 9.0, 5.0),
                                   Child = changedText
                               };

            var removedText = new TextBlock
                              {
                                  Foreground = new ImmutableSolidColorBrush(0xFFB6D9FC),
                                  FontSize = 12.0,
                                  FontWeight = FontWeight.Bold
                              };
            // The minus sign is part of the format rather than the value, so a RemovedRoutes of 4
            // shows "-4 removed".
            AssignValue(removedText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("RemovedRoutes") { StringFormat = "-{0} removed" }).ProvideValue(serviceProvider));
            var removedBadge = new Border
                               {
                                   Background = new ImmutableSolidColorBrush(0xFF132235),
                                   CornerRadius = new CornerRadius(999.0, 999.0, 999.0, 999.0),
                                   Padding = new Thickness(9.0, 5.0, 9.0, 5.0),
                                   Child = removedText
                               };

            // The badges appear left to right in the order of the Add calls below: added, changed,
            // removed.
            var badgePanel = new StackPanel
                             {
                                 Orientation = Orientation.Horizontal,
                                 Spacing = 8.0
                             };
            badgePanel.Children.Add(addedBadge);
            badgePanel.Children.Add(changedBadge);
            badgePanel.Children.Add(removedBadge);

            var statusText = new TextBlock
                             {
                                 Foreground = new ImmutableSolidColorBrush(0xFF9AA0A6),
                                 FontSize = 12.0,
                                 TextWrapping = TextWrapping.Wrap
                             };
            // The status text comes from the window's RouteUpdateStatus rather than from the
            // card's own context.
            AssignValue(statusText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("$parent[Window].DataContext.RouteUpdateStatus")).ProvideValue(serviceProvider));
            // StringConverters.IsNotNullOrEmpty hides the line when the status is null or "". A
            // hidden control takes no layout space, so the card shrinks and no gap of 12 units is
            // left before the button.
            statusText.Bind(Visual.IsVisibleProperty, new Binding("$parent[Window].DataContext.RouteUpdateStatus")
                                                      {
                                                          Converter = StringConverters.IsNotNullOrEmpty
                                                      });

            var applyButton = new Button
                              {
                                  Classes = { "button-primary" },
                                  Padding = new Thickness(16.0, 10.0, 16.0, 10.0),
                                  HorizontalAlignment = HorizontalAlignment.Right
                              };
            AssignValue(applyButton, ContentControl.ContentProperty, new LocalizedTextExtension("Text_c1c1009d3f37ec05").ProvideValue(serviceProvider));
            // The command also comes from the window's DataContext, so every card that uses this
            // template triggers the same window-level command.
            applyButton.Bind(Button.CommandProperty, new Binding("$parent[Window].DataContext.ApplyRouteUpdateCommand"));
            // The leading "!" negates the bound value. While IsRouteUpdateBusy is true the button
            // is disabled, and it re-enables when the value becomes false.
            applyButton.Bind(InputElement.IsEnabledProperty, new Binding("!$parent[Window].DataContext.IsRouteUpdateBusy"));

            // The order of the Add calls fixes the vertical order: header, badges, status, then
            // the right-aligned apply button.
            var contentPanel = new StackPanel { Spacing = 12.0 };
            contentPanel.Children.Add(headerPanel);
            contentPanel.Children.Add(badgePanel);
            contentPanel.Children.Add(statusText);
            contentPanel.Children.Add(applyButton);

            // The outer border is the object this method returns, with the whole content stack as
            // its single child.
            return new Border
                   {
                       Background = new ImmutableSolidColorBrush(0xFF0D111A),
                       BorderBrush = new ImmutableSolidColorBrush(0xFF243248),
                       BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
                       CornerRadius = new CornerRadius(10.0, 10.0, 10.0, 10.0),
                       Padding = new Thickness(14.0, 14.0, 14.0, 14.0),
                       Child = contentPanel
                   };
        }

        /// <summary>
        /// Builds one row whose DataContext is expected to expose Glyph and Text. A new grid is
        /// returned on each call.
        /// </summary>
        public static object Build_20(IServiceProvider serviceProvider)
        {
            // The first column is a fixed 28 pixels, so glyphs of different widths still leave the
            // text starting at the same x. The star column takes the remaining width, which lets
            // the text wrap.
            var grid = new Grid
                       {
                           ColumnDefinitions = new ColumnDefinitions
                                               {
                                                   new ColumnDefinition(new GridLength(28.0, GridUnitType.Pixel)),
                                                   new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                                               },
                           Margin = new Thickness(0.0, 5.0, 0.0, 5.0)
                       };

            // Top alignment keeps the glyph next to the first line when the text wraps over
            // several lines.
            var glyphText = new TextBlock
                            {
                                FontSize = 15.0,
                                VerticalAlignment = VerticalAlignment.Top
                            };
            Grid.SetColumn(glyphText, 0);
            AssignValue(glyphText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("Glyph")).ProvideValue(serviceProvider));
            grid.Children.Add(glyphText);

            var bodyText = new TextBlock
                           {
                               FontSize = 13.5,
                               Foreground = new ImmutableSolidColorBrush(0xFFECECEC),
                               TextWrapping = TextWrapping.Wrap,
                               VerticalAlignment = VerticalAlignment.Center
                           };
            Grid.SetColumn(bodyText, 1);
            // Text is bound through the same localizing binding, so it updates when the item's
            // Text changes.
            AssignValue(bodyText, TextBlock.TextProperty, new LocalizedBindingExtension(new Binding("Text")).ProvideValue(serviceProvider));
            grid.Children.Add(bodyText);

            return grid;
        }

        /// <summary>
        /// A value that implements IBinding is attached with Bind and keeps updating the property.
        /// Anything else, including null, goes to SetValue and is applied once.
        /// </summary>
        private static void AssignValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
