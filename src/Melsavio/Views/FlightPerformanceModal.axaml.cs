using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Services;
using System;
using System.Windows.Input;

namespace Melsavio.Views
{
    public partial class FlightPerformanceModal : Window
    {
        public ICommand CloseWindowCommand { get; }

        // fit the window to whatever display it's on and adjust (and reset the minimum to match).
        // guarded so it doesn't re-enter while we resize and move the window.
        private bool _fitting;
        // what we've last fit to: the screen (work area + scale). we only re-fit on a screen
        // change - otherwise relayout loops.
        private string? _displayKey;

        public FlightPerformanceModal()
        {
            CloseWindowCommand = new RelayCommand(Close);
            InitializeComponent();
            Opened += (_, _) => FitDisplay();
            ScalingChanged += (_, _) => FitDisplay();
            PositionChanged += (_, _) => FitDisplay();
            Screens.Changed += OnDisplaysChanged;
            // detach on close so display changes stop refitting a closed window.
            Closed += (_, _) => Screens.Changed -= OnDisplaysChanged;
        }

        private void OnDisplaysChanged(object? sender, EventArgs e)
        {
            // force a refit on a display change, then fit again later on the UI thread
            _displayKey = null;
            Dispatcher.UIThread.Post(FitDisplay);
        }

        private void FitDisplay()
        {
            // fall back to the primary screen when the window's screen is unknown; with neither,
            // nothing is fit.
            Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null || _fitting) return;

            // a move within the same screen keeps this key, so the Position set below does not
            // trigger another fit.
            string key = $"{screen.WorkingArea}:{screen.Scaling}";
            if (key == _displayKey) return;     // already fit to this display
            _displayKey = key;

            // setting size and position raises PositionChanged and ScalingChanged, which call back
            // in here.
            _fitting = true;
            try
            {
                var placement = WindowLayoutPolicy.Fit(
                    screen.WorkingArea, screen.Scaling, new Size(Width, Height), Position);
                // minimums go first so the new size isn't clamped by the previous screen's
                // minimum.
                MinWidth = placement.Minimum.Width;
                MinHeight = placement.Minimum.Height;
                Width = placement.Size.Width;
                Height = placement.Size.Height;
                Position = placement.Position;
            }
            finally { _fitting = false; }
        }

        // closes the window from our own close button
        private void OnCloseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close();
        }
    }
}
