/*
 * Builds the main window by loading its markup and then wiring screen, localization, position,
 * size, data-context, lifecycle, focus, keyboard and pointer events to the window's handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Melsavio.Services;
using Melsavio.ViewModels;

namespace Melsavio.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Screens.Changed += OnScreensChanged;
        LocalizationService.Instance.PropertyChanged += OnLanguageChanged;
        PositionChanged += OnScreenScalingChanged;
        SizeChanged += OnViewSizeChanged;
        DataContextChanged += OnDataContextChanged;
        Opened += OnWindowOpened;
        Closed += OnWindowClosed;
        Activated += OnWindowActivated;
        Deactivated += OnWindowDeactivated;
        KeyDown += OnKeyDown;
        // Tunnel routing with handledEventsToo lets this handler see every pointer press before
        // child controls do, even when a child marks it handled.
        AddHandler(PointerPressedEvent, OnWeeklyEventsInteraction, RoutingStrategies.Tunnel, handledEventsToo: true);
    }
}
