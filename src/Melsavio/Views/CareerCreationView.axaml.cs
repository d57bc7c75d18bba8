/*
 * Drives the motion on a career-creation screen: a hover marquee that slides overflowing text in
 * an airline card back and forth, an entry animation for the offer letter when the view model
 * reaches its contract step, and a signing sequence that reveals the signature, stamps it, moves
 * the letter off and then runs the view model's sign command. The marquee's timer and text block
 * are shared fields, and StopMarquee runs before any new marquee starts, so only one card scrolls
 * at a time. The signing sequence uses the view model's IsSigning and IsSigned flags to keep it
 * from running twice.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.ViewModels;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Melsavio.Views
{
    public partial class CareerCreationView : UserControl
    {
        private CareerCreationViewModel? _vm;
        private DispatcherTimer? _marqueeTimer;
        private TextBlock? _marqueeText;

        public CareerCreationView()
        {
            InitializeComponent();
            // Unhooks the previous view model before hooking the new one, so a replaced view model
            // no longer triggers letter animations in this view.
            DataContextChanged += (_, _) =>
            {
                if (_vm is not null)
                    _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm = DataContext as CareerCreationViewModel;
                if (_vm is not null)
                    _vm.PropertyChanged += OnVmPropertyChanged;
            };
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a Step change that lands on the contract step replays the letter; the signature
            // clip and stamp are hidden first so an earlier signing doesn't show on the arriving
            // letter.
            if (e.PropertyName == nameof(CareerCreationViewModel.Step) && (_vm?.IsContractStep ?? false))
            {
                SignatureClip.Width = 0;
                AcceptedStamp.Opacity = 0;
                _ = AnimateLetterArrivalAsync();
            }
        }

        private void OnAirlineCardPointerEntered(object? sender, PointerEventArgs e)
        {
            if (sender is not Button card) return;
            var marquee = FindMarqueeText(card);
            if (marquee?.Parent is not Border viewport) return;

            // Measures the text's natural one-line width with the block's own font settings; for
            // example, 260 px of text in a 200 px viewport gives an overflow of 60, while 2 px or
            // less is treated as fitting and gets no marquee.
            var textWidth = new FormattedText(marquee.Text ?? "", CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(marquee.FontFamily, marquee.FontStyle, marquee.FontWeight, FontStretch.Normal),
                marquee.FontSize, null).Width;
            var overflow = textWidth - viewport.Bounds.Width;
            if (overflow <= 2) return;

            StopMarquee();
            _marqueeText = marquee;
            // Widening the block to the full text width lets the whole string render so it can be
            // translated across the viewport.
            marquee.Width = textWidth + 4;
            var t = 0.0;
            _marqueeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            // Each tick adds 16 ms to t and maps it through a triangle wave with cosine easing; a
            // half cycle lasts overflow/28 seconds but at least 2.2 s, so for overflow 60 it is
            // 2.2 s, and at t = 1.1 s, p = 0.5 and eased = 0.5, giving X = -30. The cast requires
            // the marquee text to carry a TranslateTransform.
            _marqueeTimer.Tick += (_, _) =>
            {
                t += 0.016;
                var halfCycle = Math.Max(2.2, overflow / 28.0);
                var p = (t % (halfCycle * 2)) / halfCycle;
                var t01 = p <= 1 ? p : 2 - p;
                var eased = 0.5 - 0.5 * Math.Cos(t01 * Math.PI);
                ((TranslateTransform)marquee.RenderTransform!).X = -overflow * eased;
            };
            _marqueeTimer.Start();
        }

        private void OnAirlineCardPointerExited(object? sender, PointerEventArgs e) => StopMarquee();

        /// <summary>
        /// Resets the offset and sets Width back to NaN so the text returns to its automatic width.
        /// It is safe to call when no marquee is running.
        /// </summary>
        private void StopMarquee()
        {
            _marqueeTimer?.Stop();
            _marqueeTimer = null;
            if (_marqueeText is not null)
            {
                if (_marqueeText.RenderTransform is TranslateTransform t) t.X = 0;
                _marqueeText.Width = double.NaN;
            }
            _marqueeText = null;
        }

        /// <summary>
        /// Returns the first visual descendant TextBlock tagged "cc-marquee", or null, in which
        /// case hovering does nothing.
        /// </summary>
        private static TextBlock? FindMarqueeText(Control root)
        {
            foreach (var descendant in root.GetVisualDescendants())
            {
                if (descendant is TextBlock tb && tb.Tag as string == "cc-marquee")
                    return tb;
            }
            return null;
        }

        /// <summary>
        /// Slides the letter up 56 px into place while fading it in over 520 ms. This relies on
        /// OfferLetter having a TranslateTransform.
        /// </summary>
        private async Task AnimateLetterArrivalAsync()
        {
            var anim = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(520),
                Easing = new CubicEaseOut(),
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0.0),
                        Setters =
                        {
                            new Setter(TranslateTransform.YProperty, 56.0),
                            new Setter(Avalonia.Visual.OpacityProperty, 0.0)
                        }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1.0),
                        Setters =
                        {
                            new Setter(TranslateTransform.YProperty, 0.0),
                            new Setter(Avalonia.Visual.OpacityProperty, 1.0)
                        }
                    }
                }
            };

            await anim.RunAsync(OfferLetter);
            // Stores the final opacity as a local value so the letter stays visible after the
            // animation stops applying its frames.
            OfferLetter.Opacity = 1.0;
        }

        private async void OnSignClicked(object? sender, RoutedEventArgs e)
        {
            // Ignores clicks while a signing is in progress or after it has completed.
            if (_vm is null || _vm.IsSigning || _vm.IsSigned) return;
            _vm.IsSigning = true;
            try
            {
                // Measuring against infinite space gives the signature's natural width; a 120 px
                // signature gives a target of 126, and anything under 34 px is raised to 40.
                SignatureText.Measure(Avalonia.Size.Infinity);
                var target = Math.Max(40, SignatureText.DesiredSize.Width + 6);

                var reveal = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(1300),
                    Easing = new QuadraticEaseInOut(),
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0.0),
                            Setters = { new Setter(Layoutable.WidthProperty, 0.0) }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1.0),
                            Setters = { new Setter(Layoutable.WidthProperty, target) }
                        }
                    }
                };

                await reveal.RunAsync(SignatureClip);
                // Keeps the revealed width in place after the animation finishes.
                SignatureClip.Width = target;
                await Task.Delay(220);

                var stamp = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(340),
                    Easing = new BackEaseOut(),
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0.0),
                            Setters =
                            {
                                new Setter(ScaleTransform.ScaleXProperty, 1.6),
                                new Setter(ScaleTransform.ScaleYProperty, 1.6),
                                new Setter(Avalonia.Visual.OpacityProperty, 0.0)
                            }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1.0),
                            Setters =
                            {
                                new Setter(ScaleTransform.ScaleXProperty, 1.0),
                                new Setter(ScaleTransform.ScaleYProperty, 1.0),
                                new Setter(Avalonia.Visual.OpacityProperty, 0.92)
                            }
                        }
                    }
                };

                await stamp.RunAsync(AcceptedStamp);
                AcceptedStamp.Opacity = 0.92;
                await Task.Delay(750);

                // Lifts the letter 48 px while fading it out before the state change.
                var exit = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(380),
                    Easing = new CubicEaseIn(),
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0.0),
                            Setters =
                            {
                                new Setter(TranslateTransform.YProperty, 0.0),
                                new Setter(Avalonia.Visual.OpacityProperty, 1.0)
                            }
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1.0),
                            Setters =
                            {
                                new Setter(TranslateTransform.YProperty, -48.0),
                                new Setter(Avalonia.Visual.OpacityProperty, 0.0)
                            }
                        }
                    }
                };

                await exit.RunAsync(OfferLetter);
                // The sign command runs only after the letter has left the screen.
                _vm.SignCommand.Execute(null);

                // Restores opacity so the letter isn't left invisible for its next appearance.
                OfferLetter.Opacity = 1.0;
            }
            catch (Exception ex)
            {
                // If any animation throws, the error is logged and the command still runs, so
                // signing never depends on the animation succeeding.
                Console.Error.WriteLine($"[Melsavio] offer-letter animation failed: {ex}");
                _vm.SignCommand.Execute(null);
            }
            finally
            {
                // Clears the in-progress flag on both the success path and the failure path.
                _vm.IsSigning = false;
            }
        }
    }
}
