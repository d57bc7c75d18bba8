/*
 * Loads the dashboard layout from XAML and reflows the roster header to suit the control's width.
 * ApplyLayout runs when the control is attached to the visual tree and on every size change. Below
 * 1240 pixels wide, the header actions drop beneath the title in a single column; otherwise they
 * sit to its right. Each pass looks up the header grid and its actions panel by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
namespace Melsavio.Views
{
    public class DashboardAuthKitView : UserControl
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.ScrollViewer DashboardScroll;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.Border AirlineLogoBadge;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.Button AirlineSwitcherButton;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.Grid RosterHeader;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.StackPanel RosterHeaderActions;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Svg.Skia.Svg NextFlightFormula1Logo;

        public DashboardAuthKitView()
        {
            InitializeComponent();
            AttachedToVisualTree += (_, _) => ApplyLayout();
            SizeChanged += (_, _) => ApplyLayout();
        }

        private void ApplyLayout()
        {
            // Before the first layout pass the width is zero, so nothing is rearranged until a
            // real size is known.
            if (Bounds.Width <= 0)
                return;

            // For example, a width of 1000 gives stacked = true, and a width of 1400 keeps the
            // two-column header.
            var stacked = Bounds.Width < 1240;
            var header = this.FindControl<Grid>("RosterHeader");
            var actions = this.FindControl<StackPanel>("RosterHeaderActions");
            // If either named control is absent from the loaded XAML, the layout is left as the
            // XAML defined it.
            if (header == null || actions == null)
                return;

            // When stacked, a single star column gives the actions the full width; otherwise an
            // Auto column on the right sizes to the actions.
            header.ColumnDefinitions = new ColumnDefinitions(stacked ? "*" : "*,Auto");
            Grid.SetColumn(actions, stacked ? 0 : 1);
            Grid.SetRow(actions, stacked ? 1 : 0);
            // The 12-pixel top margin separates the stacked actions from the row above; it is
            // reset to zero when they return beside it.
            actions.Margin = stacked ? new Thickness(0, 12, 0, 0) : new Thickness(0);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            DashboardScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("DashboardScroll");
            AirlineLogoBadge = nameScope?.Find<global::Avalonia.Controls.Border>("AirlineLogoBadge");
            AirlineSwitcherButton = nameScope?.Find<global::Avalonia.Controls.Button>("AirlineSwitcherButton");
            RosterHeader = nameScope?.Find<global::Avalonia.Controls.Grid>("RosterHeader");
            RosterHeaderActions = nameScope?.Find<global::Avalonia.Controls.StackPanel>("RosterHeaderActions");
            NextFlightFormula1Logo = nameScope?.Find<global::Avalonia.Svg.Skia.Svg>("NextFlightFormula1Logo");
        }
    }
}
