/*
 * Handles the main window's lifecycle and builds its page controls. Opening restores or clamps the
 * window, fits it to the current display, updates the responsive shell, loads a blank page into
 * the prewarm web view, starts the login flow and queues the weekly events preview. Activation
 * queues that preview again and refreshes the route, deactivation moves focus out of the native
 * web view, and closing detaches the screen and language handlers and stops the display timer.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Controls;
using Melsavio.Converters;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;

namespace Melsavio.Views;

public partial class MainWindow : Window
{
    private static readonly string[] ConfettiColors =
        { "#518c9e", "#7fb3c4", "#3f6f7e", "#ffffff", "#cfd8dc" };

    private void OnViewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveShell();
    }

    private void OnScreenScalingChanged(object? sender, PixelPointEventArgs e) => QueueDisplayFit(false);

    private sealed class WindowSize
    {
        public double W { get; set; }
        public double H { get; set; }
    }

    /// <summary>
    /// One confetti piece: position X/Y, velocity Vx/Vy and spin rate VRot, with the control and
    /// rotate transform it drives. Both references use null! and must be set before use.
    /// </summary>
    private sealed class ConfettiParticle
    {
        public Control Visual = null!;
        public RotateTransform Rotate = null!;
        public double X;
        public double Y;
        public double Vx;
        public double Vy;
        public double VRot;
    }

    /// <summary>
    /// LocalizationService.Instance is static, so its event holds a reference to this window until
    /// the handler is removed.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        Screens.Changed -= OnScreensChanged;
        LocalizationService.Instance.PropertyChanged -= OnLanguageChanged;
        _displayChangeTimer?.Stop();
    }

    /// <summary>
    /// Only increments, so any pointer press yields a new version value.
    /// </summary>
    private void OnWeeklyEventsInteraction(object? sender, PointerPressedEventArgs e) =>
        _weeklyEventsInteractionVersion++;

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        QueueWeeklyEventsPreview();
        if (DataContext is MainViewModel vm) vm.RefreshSimBriefRouteOnReturn();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e) => EvacuateNativeWebViewFocus();

    /// <summary>
    /// The window's position and size are settled first, then fitted to its display, then the shell
    /// layout is updated from the result.
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        RestoreOrClampWindow();
        FitCurrentDisplay(true);
        UpdateResponsiveShell();
        // Any failure of the prewarm navigation is swallowed so the login flow still starts.
        try { PrewarmWeb.Address = "about:blank"; } catch { }
        StartLoginExperience();
        QueueWeeklyEventsPreview();
    }

    // Window resources and page templates.
    private static StringToImageSourceConverter CreateImageSourceConverter() => new StringToImageSourceConverter();

    private static Control CreateDashboardPage()
    {
        var panel = new Panel();

        var classic = new DashboardView();
        // The fallbacks apply when the binding path can't resolve. The classic view then shows and
        // the AuthKit view stays hidden, so one dashboard is visible.
        classic.Bind(IsVisibleProperty,
            new Binding("$parent[Window].DataContext.UseClassicDashboard") { FallbackValue = "True" });
        panel.Children.Add(classic);

        var authKit = new DashboardAuthKitView();
        authKit.Bind(IsVisibleProperty,
            new Binding("$parent[Window].DataContext.UseAuthKitDashboard") { FallbackValue = "False" });
        panel.Children.Add(authKit);

        return panel;
    }

    private static Control CreateLeaderboardPage() => new LeaderboardView();

    private static Control CreateCareerPage() => new CareerView();

    private static Control CreateCareerCreationPage() => new CareerCreationView();

    private static Control CreateSchedulePage() => new ScheduleView();

    private static Control CreateFlightMapPage() => new FlightMapView();

    private static Control CreateWorldEventsPage() => new WorldEventsView();

    private static Control CreateSettingsPage() => new SettingsView();

    private static Control CreateProfilePage() => new ProfileView();

    private static Control CreateInboxPage() => new InboxView();

    private static Control CreateStorePage() => new StoreView();

    private static Control CreateEmailViewerPage() => new EmailViewerView();
}
