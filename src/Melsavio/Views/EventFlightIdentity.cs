/*
 * Loads its XAML layout in the constructor; it binds no named controls and holds no code-behind
 * logic.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace Melsavio.Views;

public class EventFlightIdentity : UserControl
{
    public EventFlightIdentity()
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
    }
}
