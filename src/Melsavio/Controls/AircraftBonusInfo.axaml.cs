/*
 * Loads its XAML, then exposes a Label (default "Aircraft") and the named child Info for use from
 * code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace Melsavio.Controls
{
    public class AircraftBonusInfo : UserControl
    {
        public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<AircraftBonusInfo, string>(nameof(Label), "Aircraft");

        internal UserControl Info;

        public string Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public AircraftBonusInfo()
        {
            InitializeComponent(true);
        }

        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            Info = this.FindNameScope()?.Find<UserControl>(nameof(Info));
        }
    }
}
