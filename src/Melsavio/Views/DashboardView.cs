/*
 * Loads the dashboard XAML when constructed and binds its scroll viewer and logo to fields by
 * name; a missing name or name scope leaves that field null.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Melsavio.Views;

public class DashboardView : UserControl
{
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
    internal global::Avalonia.Controls.ScrollViewer DashboardScroll;
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
    internal global::Avalonia.Svg.Skia.Svg NextFlightFormula1Logo;

    public DashboardView()
    {
        // Passing true loads the XAML before the named controls are looked up.
        this.InitializeComponent(true);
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
        NextFlightFormula1Logo = nameScope?.Find<global::Avalonia.Svg.Skia.Svg>("NextFlightFormula1Logo");
    }
}
