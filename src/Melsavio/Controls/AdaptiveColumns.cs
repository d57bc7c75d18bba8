/*
 * A Grid that swaps between its authored multi-column layout and a single stacked column whenever
 * the width it is measured with drops below Breakpoint. The first measure snapshots the column
 * widths, row heights and each child's cell, spans and margin. Later measures compare the width
 * with Breakpoint and rebuild the definitions only when the stacked state flips. Children or
 * definitions added after the first measure are not part of the snapshot.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System.Linq;

namespace Melsavio.Controls
{
    public sealed class AdaptiveColumns : Grid
    {
        public static readonly StyledProperty<double> BreakpointProperty = AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(Breakpoint), 900);
        /// <summary>
        /// Authored sizes, restored each time the layout leaves stacked mode.
        /// </summary>
        private GridLength[] _columns;
        private GridLength[] _rows;
        private Item[] _items;
        /// <summary>
        /// Starts false to match the authored layout, so a first measure at or above Breakpoint
        /// changes nothing.
        /// </summary>
        private bool _stacked;

        protected override Type StyleKeyOverride => typeof(Grid);

        static AdaptiveColumns()
        {
            AffectsMeasure<AdaptiveColumns>(BreakpointProperty);
        }

        public double Breakpoint
        {
            get => GetValue(BreakpointProperty);
            set => SetValue(BreakpointProperty, value);
        }

        public bool KeepChildOrderWhenStacked { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The ??= captures the definitions only once, before stacking replaces them, so they
            // are never lost to the stacked set.
            _columns ??= ColumnDefinitions.Select(c => c.Width).ToArray();
            _rows ??= RowDefinitions.Select(r => r.Height).ToArray();
            if (_items == null)
            {
                var items = Children.Select(c => new Item(c, GetColumn(c), GetRow(c), GetColumnSpan(c), GetRowSpan(c), c.Margin));
                // KeepChildOrderWhenStacked is read only here, on the first measure. Otherwise a
                // child at row 0, column 1 stacks above one at row 1, column 0.
                _items = (KeepChildOrderWhenStacked ? items : items.OrderBy(c => c.Row).ThenBy(c => c.Column)).ToArray();
            }
            // An infinite width never stacks. With Breakpoint 900, width 850 stacks and width 900
            // does not.
            var stack = double.IsFinite(availableSize.Width) && availableSize.Width < Breakpoint;
            if (stack != _stacked)
            {
                _stacked = stack;
                ColumnDefinitions.Clear();
                RowDefinitions.Clear();
                if (stack)
                {
                    ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    for (var i = 0; i < _items.Length; i++)
                    {
                        var item = _items[i];
                        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        SetColumn(item.Control, 0);
                        SetRow(item.Control, i);
                        SetColumnSpan(item.Control, 1);
                        SetRowSpan(item.Control, 1);
                        // Side margins are dropped, and every item but the last gets 16 extra
                        // below it as a gap.
                        item.Control.Margin = new(0, item.Margin.Top, 0, item.Margin.Bottom + (i < _items.Length - 1 ? 16 : 0));
                    }
                }
                else
                {
                    foreach (var column in _columns)
                    {
                        ColumnDefinitions.Add(new ColumnDefinition(column));
                    }
                    foreach (var row in _rows)
                    {
                        RowDefinitions.Add(new RowDefinition(row));
                    }
                    foreach (var item in _items)
                    {
                        SetColumn(item.Control, item.Column);
                        SetRow(item.Control, item.Row);
                        SetColumnSpan(item.Control, item.ColumnSpan);
                        SetRowSpan(item.Control, item.RowSpan);
                        item.Control.Margin = item.Margin;
                    }
                }
            }
            return base.MeasureOverride(availableSize);
        }

        private record Item(Control Control, int Column, int Row, int ColumnSpan, int RowSpan, Thickness Margin);
    }
}
