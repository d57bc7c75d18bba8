using System;
using Avalonia;
using Avalonia.Controls;

namespace Melsavio.Controls;

// Items panel of the store product tiles: as many equal columns as fit the width
// (each at least MinColumnWidth wide), filled row by row.
public class ResponsiveStorePanel : Panel
{
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        AvaloniaProperty.Register<ResponsiveStorePanel, double>(nameof(MinColumnWidth), 240);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<ResponsiveStorePanel, double>(nameof(Spacing), 16);

    static ResponsiveStorePanel()
    {
        AffectsMeasure<ResponsiveStorePanel>(MinColumnWidthProperty, SpacingProperty);
    }

    public double MinColumnWidth
    {
        get => GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    private int ColumnsFor(double width) =>
        double.IsFinite(width) ? Math.Max(1, (int)((width + Spacing) / (MinColumnWidth + Spacing))) : Math.Max(1, Children.Count);

    private double ColumnWidth(double width, int columns) =>
        double.IsFinite(width) ? Math.Max(0, (width - Spacing * (columns - 1)) / columns) : MinColumnWidth;

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = ColumnsFor(availableSize.Width);
        var columnWidth = ColumnWidth(availableSize.Width, columns);
        double height = 0, rowHeight = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            child.Measure(new Size(columnWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (i % columns == columns - 1 || i == Children.Count - 1)
            {
                height += rowHeight + (i == Children.Count - 1 ? 0 : Spacing);
                rowHeight = 0;
            }
        }
        var usedColumns = Math.Min(columns, Children.Count);
        var width = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : usedColumns * columnWidth + Math.Max(0, usedColumns - 1) * Spacing;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = ColumnsFor(finalSize.Width);
        var columnWidth = ColumnWidth(finalSize.Width, columns);
        double y = 0;
        for (var start = 0; start < Children.Count; start += columns)
        {
            double rowHeight = 0;
            for (var i = start; i < Math.Min(start + columns, Children.Count); i++)
                rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            for (var i = start; i < Math.Min(start + columns, Children.Count); i++)
                Children[i].Arrange(new Rect((i - start) * (columnWidth + Spacing), y, columnWidth, rowHeight));
            y += rowHeight + Spacing;
        }
        return finalSize;
    }
}
