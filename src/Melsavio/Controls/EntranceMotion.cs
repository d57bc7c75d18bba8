/*
 * Plays a slide-and-fade entrance on controls that opt in through attached properties. A change to
 * Kind or IsReady creates a per-control State, which watches the control and each of its visual
 * ancestors. When the control turns visible and ready, State holds its opacity at zero and posts a
 * check at Loaded priority. Once the bounds are non-zero, it animates the control from an offset
 * and 0.97 scale to rest. A generation counter lets Cancel void posted callbacks, and the original
 * transform and hit testing come back when a run ends or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Services;

namespace Melsavio.Controls;

public sealed class EntranceMotion : AvaloniaObject
{
	public static readonly AttachedProperty<EntranceKind> KindProperty =
		AvaloniaProperty.RegisterAttached<EntranceMotion, Control, EntranceKind>("Kind",
			EntranceKind.None);
	public static readonly AttachedProperty<bool> IsReadyProperty =
		AvaloniaProperty.RegisterAttached<EntranceMotion, Control, bool>("IsReady", true);
	public static readonly AttachedProperty<int> DelayMillisecondsProperty =
		AvaloniaProperty.RegisterAttached<EntranceMotion, Control, int>("DelayMilliseconds");

	/// <summary>
	/// The weak table ties each State's lifetime to its control without keeping the control alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Control, State> States = new();

	/// <summary>
	/// Checked on every queue attempt. When it returns false, the pending entrance is cancelled and
	/// the control is shown at once.
	/// </summary>
	internal static Func<bool> ReadAnimationsEnabled { get; set; } =
		() => MotionPreferences.AnimationsEnabled;

	static EntranceMotion()
	{
		// Only Kind and IsReady changes create a State, so setting DelayMilliseconds alone starts
		// nothing.
		KindProperty.Changed.AddClassHandler<Control>((control, _) =>
			States.GetValue(control, static c => new State(c)).Refresh());
		IsReadyProperty.Changed.AddClassHandler<Control>((control, _) =>
			States.GetValue(control, static c => new State(c)).Refresh());
	}

	public static void SetKind(Control control, EntranceKind value) =>
		control.SetValue(KindProperty, value);
	public static EntranceKind GetKind(Control control) => control.GetValue(KindProperty);
	public static void SetIsReady(Control control, bool value) =>
		control.SetValue(IsReadyProperty, value);
	public static bool GetIsReady(Control control) => control.GetValue(IsReadyProperty);
	public static void SetDelayMilliseconds(Control control, int value) =>
		control.SetValue(DelayMillisecondsProperty, value);
	public static int GetDelayMilliseconds(Control control) =>
		control.GetValue(DelayMillisecondsProperty);

	/// <summary>
	/// Restart clears _visible, so the next Refresh counts as a fresh transition and queues again.
	/// </summary>
	internal static void Replay(Control control) =>
		States.GetValue(control, static c => new State(c)).Restart();

	public static SplineEasing EaseOut => new SplineEasing(0.16, 1.0, 0.30, 1.0);
	/// <summary>
	/// Zero when animations are off. Play then returns before RunAsync, and its finally block
	/// restores the control.
	/// </summary>
	public static TimeSpan SlideDuration =>
		MotionPreferences.AnimationsEnabled ? TimeSpan.FromMilliseconds(460) : TimeSpan.Zero;

	private sealed class State
	{
		private readonly Control _control;
		/// <summary>
		/// Filled on Attach so Refresh can test every ancestor's visibility and Detach can
		/// unsubscribe from each one.
		/// </summary>
		private readonly List<Visual> _ancestors = new();
		private CancellationTokenSource? _cancellation;
		private bool _visible;
		/// <summary>
		/// _featureEntered makes a Feature control enter only once per attachment; Detach clears
		/// it.
		/// </summary>
		private bool _featureEntered, _queued, _waitingForLayout;
		/// <summary>
		/// Incremented by Cancel. A posted callback that captured an older value does nothing.
		/// </summary>
		private int _generation;
		/// <summary>
		/// Disposing this handle removes the zero opacity set at Animation priority.
		/// </summary>
		private IDisposable? _pendingOpacity;
		private ITransform? _originalTransform;
		public State(Control control)
		{
			_control = control;
			control.AttachedToVisualTree += (_, _) => Attach();
			control.DetachedFromVisualTree += (_, _) => Detach();
			control.PropertyChanged += Changed;
			// A control that is already attached gets no AttachedToVisualTree event, so it is
			// attached here directly.
			if (control.IsAttachedToVisualTree()) Attach();
		}
		private void Attach()
		{
			foreach (var ancestor in _control.GetVisualAncestors())
			{
				_ancestors.Add(ancestor);
				ancestor.PropertyChanged += Changed;
			}
			Refresh();
		}
		private void Detach()
		{
			foreach (var ancestor in _ancestors) ancestor.PropertyChanged -= Changed;
			_ancestors.Clear(); _visible = false; _featureEntered = false; Cancel();
		}
		private void Changed(object? sender, AvaloniaPropertyChangedEventArgs e)
		{
			// A visibility change on the control or any ancestor refreshes the state. A bounds
			// change retries a queue that is waiting for layout. New content on a visible Card or
			// Page replays the entrance.
			if (e.Property == Visual.IsVisibleProperty) Refresh();
			else if (sender == _control && e.Property == Visual.BoundsProperty &&
				_waitingForLayout) QueueEntrance();
			else if (sender == _control && e.Property == ContentControl.ContentProperty &&
				_visible && GetKind(_control) is EntranceKind.Card or EntranceKind.Page)
				Restart();
		}
		public void Restart() { Cancel(); _visible = false; Refresh(); }
		private void Cancel()
		{
			_generation++; _queued = false; _waitingForLayout = false;
			_pendingOpacity?.Dispose(); _pendingOpacity = null;
			var cancellation = _cancellation; _cancellation = null;
			// The transform and hit testing are restored only when a Play run was active.
			if (cancellation is not null)
			{
				cancellation.Cancel(); _control.RenderTransform = _originalTransform;
				_control.IsHitTestVisible = true;
			}
		}
		public void Refresh()
		{
			var visible = _control.IsAttachedToVisualTree() && _control.IsVisible &&
				_ancestors.TrueForAll(static a => a.IsVisible) && GetIsReady(_control);
			// Only a change of visibility acts, so repeated events with the same result are
			// ignored.
			if (visible == _visible) return;
			_visible = visible;
			if (!visible) { Cancel(); return; }
			if (GetKind(_control) == EntranceKind.Feature && _featureEntered) return;
			QueueEntrance();
		}
		private void QueueEntrance()
		{
			if (_queued || !_visible || GetKind(_control) == EntranceKind.None) return;
			if (!ReadAnimationsEnabled()) { Cancel(); return; }
			_queued = true;
			// The ??= keeps a single opacity hold across repeated queue attempts.
			_pendingOpacity ??= _control.SetValue(Visual.OpacityProperty, 0d,
				BindingPriority.Animation);
			var generation = _generation;
			Dispatcher.UIThread.Post(() =>
			{
				if (generation != _generation) return;
				_queued = false;
				if (!_visible || !_control.IsEffectivelyVisible || !GetIsReady(_control))
				{ Cancel(); return; }
				// With zero size, the opacity hold stays in place and the next Bounds change calls
				// QueueEntrance again.
				if (_control.Bounds.Width <= 0 || _control.Bounds.Height <= 0)
				{ _waitingForLayout = true; return; }
				_waitingForLayout = false;
				if (_control is GlassBorder glass) glass.PrepareBackdrop();
				_pendingOpacity?.Dispose(); _pendingOpacity = null;
				if (GetKind(_control) == EntranceKind.Feature) _featureEntered = true;
				Play();
			}, DispatcherPriority.Loaded);
		}
		private async System.Threading.Tasks.Task Play()
		{
			// The ??= keeps the first transform, so a replay never records the temporary group as
			// the original.
			_originalTransform ??= _control.RenderTransform;
			var cancellation = new CancellationTokenSource(); _cancellation = cancellation;
			TransformGroup? transform = null;
			try
			{
				if (GetDelayMilliseconds(_control) > 0)
					await System.Threading.Tasks.Task.Delay(GetDelayMilliseconds(_control), cancellation.Token);
				// A Page starts 24 units to the right and other kinds start 18 units to the right,
				// then slide to zero.
				var distance = GetKind(_control) == EntranceKind.Page ? 24 : 18;
				transform = new TransformGroup(); var translate = new TranslateTransform(distance, 0);
				var scale = new ScaleTransform(0.97, 0.97);
				transform.Children.Add(translate); transform.Children.Add(scale);
				_control.RenderTransform = transform; _control.IsHitTestVisible = false;
				var duration = SlideDuration;
				// FillMode.Forward holds the final values until the finally block swaps the
				// transform back.
				var animation = new Animation { Duration = duration, Easing = EaseOut, FillMode = FillMode.Forward };
				animation.Children.Add(new KeyFrame { Cue = new Cue(0d), Setters =
				{ new Setter(Visual.OpacityProperty, 0d), new Setter(TranslateTransform.XProperty,
				(double)distance), new Setter(ScaleTransform.ScaleXProperty, 0.97),
				new Setter(ScaleTransform.ScaleYProperty, 0.97) } });
				animation.Children.Add(new KeyFrame { Cue = new Cue(1d), Setters =
				{ new Setter(Visual.OpacityProperty, 1d), new Setter(TranslateTransform.XProperty, 0d),
				new Setter(ScaleTransform.ScaleXProperty, 1d), new Setter(ScaleTransform.ScaleYProperty, 1d) } });
				if (duration == TimeSpan.Zero || !_visible) return;
				await animation.RunAsync(_control, cancellation.Token);
			}
			catch (OperationCanceledException) { }
			finally
			{
				// The state is restored only if this run is still current and its transform is
				// still installed. Otherwise, Cancel or a newer run has already taken over.
				if (_cancellation == cancellation &&
					ReferenceEquals(_control.RenderTransform, transform))
				{
					_control.RenderTransform = _originalTransform;
					_control.IsHitTestVisible = true;
					_cancellation = null;
				}
				cancellation.Dispose();
			}
		}
	}
}
