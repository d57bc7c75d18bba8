/*
 * Shows a rank target that opens a popup listing every pilot rank, with the current level flagged.
 * Hovering opens the popup after a short delay, and a click pins it open. Tab or arrow focus also
 * opens it. It closes after a grace delay once the pointer has left the target and popup and focus
 * is gone, or at once on Escape. While the popup is open, tunnelling handlers on the top level
 * track key presses and pointer position, and the timers and flags coordinate these paths.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Melsavio.Models;

namespace Melsavio.Controls;

public partial class RankInfoTip : UserControl
{
    /// <summary>
    /// Any change to this value rebuilds Ranks through OnPropertyChanged.
    /// </summary>
    public static readonly StyledProperty<PilotLevel?> LevelProperty = AvaloniaProperty.Register<RankInfoTip, PilotLevel?>(nameof(Level));

    /// <summary>
    /// Delays hover opening so a pointer that only passes over the target does not open the popup.
    /// </summary>
    private readonly DispatcherTimer _openTimer;
    /// <summary>
    /// Grace period that lets the pointer travel from the target into the popup without it closing.
    /// </summary>
    private readonly DispatcherTimer _closeTimer;
    /// <summary>
    /// Set by a click, and keeps the close timer from closing the popup until focus is lost or the
    /// popup closes.
    /// </summary>
    private bool _pinned;
    private bool _pointerWithinTarget;
    /// <summary>
    /// Set when Escape closes the popup with the pointer on the target. It blocks hover reopening
    /// until the pointer leaves the target or the target is clicked.
    /// </summary>
    private bool _suppressHover;
    /// <summary>
    /// Holds the top level the handlers were added to, so they are removed from the same object.
    /// </summary>
    private TopLevel? _keyHost;

    public PilotLevel? Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public ObservableCollection<RankGuideRow> Ranks { get; } = new();

    public RankInfoTip()
    {
        _openTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };

        InitializeComponent();
        // Fills the list before any Level change, so with a null Level no row is marked current.
        UpdateRanks();

        _openTimer.Tick += (_, _) =>
                           {
                               _openTimer.Stop();
                               // Opens only if the pointer is still over the target when the delay
                               // ends.
                               if (RankTarget.IsPointerOver)
                               {
                                   RanksPopup.IsOpen = true;
                               }
                           };

        _closeTimer.Tick += (_, _) =>
                            {
                                _closeTimer.Stop();
                                // Closes only when nothing holds the popup open: no pin, no
                                // pointer on the target or popup, and no keyboard focus in the
                                // target.
                                if (!_pinned && !_pointerWithinTarget && !PopupSurface.IsPointerOver && !RankTarget.IsKeyboardFocusWithin)
                                {
                                    RanksPopup.IsOpen = false;
                                }
                            };
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == LevelProperty)
        {
            UpdateRanks();
        }
    }

    private void UpdateRanks()
    {
        Ranks.Clear();

        foreach (var level in Enum.GetValues<PilotLevel>())
        {
            // Position is Count before the add, plus one, so the first enum value gets 1.
            Ranks.Add(new RankGuideRow(level, Ranks.Count + 1, level == Level));
        }
    }

    private void OnTargetEntered(object? sender, PointerEventArgs e)
    {
        TrackPointer(sender, e);
        _closeTimer.Stop();

        if (!_suppressHover)
        {
            _openTimer.Start();
        }
    }

    private void OnTargetExited(object? sender, PointerEventArgs e)
    {
        TrackPointer(sender, e);
        _openTimer.Stop();
        _closeTimer.Start();
    }

    private void TrackPointer(object? sender, PointerEventArgs e)
    {
        // Hit-tests against the target's own size at the origin. For a 24×24 target, a pointer at
        // (30, 10) counts as outside.
        _pointerWithinTarget = new Rect(RankTarget.Bounds.Size).Contains(e.GetPosition(RankTarget));

        if (!_pointerWithinTarget)
        {
            _suppressHover = false;
        }
    }

    private void OnPopupEntered(object? sender, PointerEventArgs e)
    {
        TrackPointer(sender, e);
        _closeTimer.Stop();
    }

    private void OnPopupExited(object? sender, PointerEventArgs e)
    {
        TrackPointer(sender, e);
        _closeTimer.Start();
    }

    private void OnTargetClick(object? sender, RoutedEventArgs e)
    {
        _suppressHover = false;
        _openTimer.Stop();

        // A click on a pinned, open popup closes it. In every other case, including a hover-opened
        // popup, the click pins it open.
        if (RanksPopup.IsOpen && _pinned)
        {
            RanksPopup.IsOpen = false;
        }
        else
        {
            _pinned = true;
            RanksPopup.IsOpen = true;
        }

        e.Handled = true;
    }

    private void OnTargetGotFocus(object? sender, GotFocusEventArgs e)
    {
        // Only keyboard navigation opens the popup here. Pointer-driven focus is handled by hover
        // and click.
        if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
        {
            RanksPopup.IsOpen = true;
        }
    }

    private void OnFocusLost(object? sender, RoutedEventArgs e)
    {
        _pinned = false;
        _closeTimer.Start();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !RanksPopup.IsOpen)
        {
            return;
        }

        // Remembers whether the pointer is resting on the target, so hover does not reopen the
        // popup at once.
        _suppressHover = _pointerWithinTarget;
        RanksPopup.IsOpen = false;
        e.Handled = true;
    }

    private void OnPopupOpened(object? sender, EventArgs e)
    {
        _keyHost = TopLevel.GetTopLevel(this);
        // Tunnelling on the top level catches Escape wherever focus is and keeps tracking the
        // pointer outside the target.
        _keyHost?.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        _keyHost?.AddHandler(PointerMovedEvent, TrackPointer, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        _keyHost?.RemoveHandler(KeyDownEvent, OnKeyDown);
        _keyHost?.RemoveHandler(PointerMovedEvent, TrackPointer);
        _keyHost = null;
        // Every close path clears the pin and stops both timers, so a pending tick cannot reopen
        // or close the popup later.
        _pinned = false;
        _openTimer.Stop();
        _closeTimer.Stop();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _openTimer.Stop();
        _closeTimer.Stop();
        RanksPopup.IsOpen = false;
        base.OnDetachedFromVisualTree(e);
    }
}

public sealed record RankGuideRow(PilotLevel Level, int Position, bool IsCurrent)
{
    public string Name => Level.DisplayName();

    /// <summary>
    /// A rank needing zero XP reads as the starting rank. Others are formatted with N0, so 12500
    /// shows as 12,500 XP in cultures that use comma separators.
    /// </summary>
    public string XpDisplay => User.GetXPRequiredForLevel(Level) == 0
        ? "Starting rank"
        : $"{User.GetXPRequiredForLevel(Level):N0} XP";
}
