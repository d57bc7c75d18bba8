/*
 * Builds Avalonia item templates in code for the main window: each public builder takes the
 * service provider a markup extension would receive and returns a control tree or a converter.
 * Rows are made of text blocks that either bind directly to an item property by reflection or go
 * through SetLocalizedText, which wraps a reflection binding in a localized binding. The four
 * single-text builders return the same kind of block, bound to the whole item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Melsavio.Controls;
using Melsavio.Converters;
using System;

namespace Melsavio.Views;
public partial class MainWindow : Window
{

    private static class ItemTemplates
    {
        /// <summary>
        /// ARGB values with full alpha, used for main text and dimmer secondary text.
        /// </summary>
        private const uint PrimaryTextColor = 0xFFECECEC;
        private const uint SecondaryTextColor = 0xFF9AA0A6;

        /// <summary>
        /// Lays out flag, name and stars left to right; only the name skips the localized binding
        /// and is shown as its raw property value.
        /// </summary>
        public static object BuildCountryItem(IServiceProvider services)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var flag = new TextBlock();
            panel.Children.Add(flag);
            SetLocalizedText(flag, "CountryFlag", services);

            var name = new TextBlock();
            panel.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new ReflectionBindingExtension("Name").ProvideValue(services));
            name.Foreground = new ImmutableSolidColorBrush(PrimaryTextColor);

            var stars = new TextBlock();
            panel.Children.Add(stars);
            SetLocalizedText(stars, "StarDisplay", services);
            stars.Foreground = new ImmutableSolidColorBrush(SecondaryTextColor);

            return panel;
        }

        /// <summary>
        /// The four builders share one helper, and each call creates a new text block, so no
        /// control is shared between items.
        /// </summary>
        public static object BuildFirstLocalizedTextItem(IServiceProvider services)
        {
            return BuildLocalizedTextBlock(services);
        }

        public static object BuildSecondLocalizedTextItem(IServiceProvider services)
        {
            return BuildLocalizedTextBlock(services);
        }

        public static object BuildThirdLocalizedTextItem(IServiceProvider services)
        {
            return BuildLocalizedTextBlock(services);
        }

        public static object BuildFourthLocalizedTextItem(IServiceProvider services)
        {
            return BuildLocalizedTextBlock(services);
        }

        public static object BuildImageSourceConverter(IServiceProvider services)
        {
            return new StringToImageSourceConverter();
        }

        public static object BuildGlyphTextItem(IServiceProvider services)
        {
            // The fixed 28 pixel column keeps glyphs aligned across rows, while the star column
            // gives the text all remaining width to wrap in.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(28, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                },
                Margin = new Thickness(0, 5, 0, 5)
            };

            var glyph = new TextBlock();
            grid.Children.Add(glyph);
            Grid.SetColumn(glyph, 0);
            SetLocalizedText(glyph, "Glyph", services);
            glyph.FontSize = 15;
            // Top alignment keeps the glyph beside the first line when the text wraps onto several
            // lines.
            glyph.VerticalAlignment = VerticalAlignment.Top;

            var text = new TextBlock();
            grid.Children.Add(text);
            Grid.SetColumn(text, 1);
            SetLocalizedText(text, "Text", services);
            text.FontSize = 13.5;
            text.Foreground = new ImmutableSolidColorBrush(PrimaryTextColor);
            text.TextWrapping = TextWrapping.Wrap;
            text.VerticalAlignment = VerticalAlignment.Center;

            return grid;
        }

        private static TextBlock BuildLocalizedTextBlock(IServiceProvider services)
        {
            var textBlock = new TextBlock();
            SetLocalizedText(textBlock, null, services);
            return textBlock;
        }

        private static void SetLocalizedText(TextBlock textBlock, string? path, IServiceProvider services)
        {
            // A null path gives a binding with no path, which targets the data item itself rather
            // than one of its properties.
            var source = path == null
                ? new ReflectionBindingExtension()
                : new ReflectionBindingExtension(path);
            object value = new LocalizedBindingExtension(source.ProvideValue(services)).ProvideValue(services);

            // If the localized extension yields a plain value instead of a binding, its string is
            // set once and will not update; a null value leaves the text empty.
            if (value is IBinding binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = value?.ToString();
            }
        }
    }

}
