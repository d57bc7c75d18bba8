namespace Melsavio.Views {
    public class FlightHistoryModalView
        : Avalonia.Controls.UserControl {
        public FlightHistoryModalView() {
            InitializeComponent();
        }
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator" +
            "", "11.3.2.0")]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
