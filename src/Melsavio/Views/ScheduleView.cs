using CommunityToolkit.Mvvm.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Animation;
using Avalonia.Media;
using Melsavio.Models;
using Melsavio.ViewModels;
using Melsavio.Services;
using Avalonia.Automation;

namespace Melsavio.Views
{
    public class ScheduleView : UserControl
    {
        public ScheduleView()
        {
            InitializeComponent();
        }

        [GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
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
