/*
 * Keeps the times shown on inbox messages current: a 30-second dispatcher timer runs only while
 * the view is in the visual tree, and each tick or attach asks every message in the bound view
 * model to refresh its time.
 */
#pragma warning disable CS0067
#pragma warning disable CS0105
#pragma warning disable CS0108
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0414
#pragma warning disable CS1573
#pragma warning disable CA1416
#pragma warning disable CA1418
#pragma warning disable CA1422
#pragma warning disable CA1834
#pragma warning disable CS0169
#pragma warning disable CS8618
#nullable enable

using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Melsavio.ViewModels;

namespace Melsavio.Views;

public partial class InboxView : UserControl
{
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    public InboxView()
    {
        AvaloniaXamlLoader.Load(this);
        _clock.Tick += (_, _) => RefreshTimes();
        AttachedToVisualTree += (_, _) =>
        {
            // Refreshes at once so times are current before the first tick, which comes up to 30
            // seconds later.
            RefreshTimes();
            _clock.Start();
        };
        DetachedFromVisualTree += (_, _) => _clock.Stop();
    }

    private void RefreshTimes()
    {
        if (DataContext is InboxViewModel vm)
            foreach (var m in vm.InboxMessages) m.RefreshTime();
    }
}
