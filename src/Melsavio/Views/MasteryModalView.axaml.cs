using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Melsavio.Views
{
    public class MasteryModalView : UserControl
    {
        public MasteryModalView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads and parses the compiled XAML for this view.
        /// </summary>
        /// <param name="loadXaml">Whether XAML should be parsed.</param>
        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
