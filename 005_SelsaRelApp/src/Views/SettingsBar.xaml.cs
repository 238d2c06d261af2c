/*
 * Drives the settings bar's two presentation states and its keyboard mode. IsPinned and the
 * read-only IsOverlayOpen feed ApplyLayout, which picks which of strip and full bar show and
 * whether the SettingsBarLayer takes layout height. OpenOverlay and CloseOverlay keep a
 * PreviewMouseDown hook on the window only while the overlay is up. EnterKeyboardMode remembers
 * the focused element, opens the overlay and focuses the first pill. Esc, clicks on pills, actions
 * or outside the bar, and focus leaving the bar all end in handing that element its focus back and
 * closing the overlay. When focus left for another window, the hand-back waits for the window's
 * next Activated event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelsaRel.App.ViewModels;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Views;

/// <summary>
/// The settings bar above the page area: the production option pills (a pill may open the export
/// settings instead) and the action buttons.
/// <list type="bullet">
/// <item>Pinned (default): the bar stays open and takes its place in the layout.</item>
/// <item>Unpinned: the bar collapses to an edge strip; the strip opens the whole bar as an
/// overlay over the work area. Clicking outside the overlay, a pill or an action closes it.</item>
/// </list>
/// Keyboard mode moves focus to the first pill; Esc, a click outside or focus leaving the bar ends
/// it and returns focus to where it was before.
/// </summary>
public partial class SettingsBar : UserControl
{
	// The element that had focus before keyboard mode started.
	private IInputElement? _returnFocusTo;

	// The window whose clicks are watched while the overlay is open.
	private Window? _clickWindow;

	// Focus to restore once the window is activated again.
	private UIElement? _focusOnActivate;
	/// <summary>
	/// The window whose Activated event is subscribed for a pending restore; null when none is
	/// pending.
	/// </summary>
	private Window? _activateWindow;

	public SettingsBar()
	{
		InitializeComponent();
		// Keyboard mode ends when focus leaves the bar.
		IsKeyboardFocusWithinChanged += OnKeyboardFocusWithinChanged;
		// Esc while focus is inside the bar.
		PreviewKeyDown += OnPreviewKeyDown;
		// Hidden: leave keyboard mode when focus was inside, otherwise just close the overlay.
		IsVisibleChanged += (_, e) =>
		{
			if (e.NewValue is not bool shown || shown)
			{
				return;
			}

			if (IsKeyboardFocusWithin)
			{
				ExitKeyboardMode();
			}
			else
			{
				CloseOverlay();
			}
		};
		// Dropping both window subscriptions means the window no longer holds handlers pointing at
		// a control that has left the tree.
		Unloaded += (_, _) =>
		{
			CloseOverlay();
			StopRestoreOnActivation();
		};
		// The pinned callback does not fire for the default value, so the named parts are brought
		// into the pinned layout here once.
		ApplyLayout();
	}

	// ---- Keyboard mode ------------------------------------------------------

	public static readonly DependencyProperty IsKeyboardModeProperty = DependencyProperty.RegisterAttached(
		"IsKeyboardMode", typeof(bool), typeof(SettingsBar),
		new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

	/// <summary>
	/// Every change runs OnPinnedChanged, which updates the layout and, when pinning, also the
	/// overlay state.
	/// </summary>
	public static readonly DependencyProperty IsPinnedProperty = DependencyProperty.Register(
		nameof(IsPinned), typeof(bool), typeof(SettingsBar),
		new PropertyMetadata(true, (d, _) => ((SettingsBar)d).OnPinnedChanged()));

	/// <summary>
	/// Read-only: only this class can set it, through the key, so the overlay state always comes
	/// from OpenOverlay, CloseOverlay or pinning.
	/// </summary>
	private static readonly DependencyPropertyKey IsOverlayOpenPropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(IsOverlayOpen), typeof(bool), typeof(SettingsBar), new PropertyMetadata(false));

	public static readonly DependencyProperty IsOverlayOpenProperty = IsOverlayOpenPropertyKey.DependencyProperty;

	/// <summary>
	/// Registered with Inherits, so elements inside the bar read the mode from this control without
	/// a binding.
	/// </summary>
	public static bool GetIsKeyboardMode(DependencyObject element) => (bool)element.GetValue(IsKeyboardModeProperty);

	public static void SetIsKeyboardMode(DependencyObject element, bool value) =>
		element.SetValue(IsKeyboardModeProperty, value);

	public bool IsKeyboardMode
	{
		get => GetIsKeyboardMode(this);
		set => SetIsKeyboardMode(this, value);
	}

	/// <summary>
	/// Pinned (default): the bar stays open. Unpinned: collapsed to the edge strip, which opens the
	/// bar as an overlay over the work area.
	/// </summary>
	public bool IsPinned
	{
		get => (bool)GetValue(IsPinnedProperty);
		set => SetValue(IsPinnedProperty, value);
	}

	/// <summary>The unpinned overlay is up.</summary>
	public bool IsOverlayOpen => (bool)GetValue(IsOverlayOpenProperty);

	/// <summary>
	/// Enters keyboard mode: opens the overlay when unpinned and moves focus to the first pill, or
	/// to the pin button when there is no pill. Returns whether the mode came up — it does not
	/// while the bar is hidden or when nothing took focus.
	/// </summary>
	public bool EnterKeyboardMode()
	{
		if (!IsVisible)
		{
			return false;
		}

		// Already in keyboard mode with focus inside: nothing more to do.
		if (IsKeyboardFocusWithin && IsKeyboardMode)
		{
			return true;
		}

		// Drops a restore left armed by an earlier exit; otherwise the next window activation
		// could pull focus out of the bar again.
		StopRestoreOnActivation();
		// With focus already inside, keeping the earlier _returnFocusTo avoids overwriting it
		// with an element of the bar itself.
		if (!IsKeyboardFocusWithin)
		{
			_returnFocusTo = Keyboard.FocusedElement;
		}

		OpenOverlay();
		IsKeyboardMode = true;
		// The overlay has to be laid out before its buttons can take focus.
		UpdateLayout();
		// Pills() yields the pill buttons lazily in visual order, so only the first is looked up.
		// With no pills it is null, and the pin button is used instead.
		if (!(Pills().FirstOrDefault() ?? PinButton).Focus())
		{
			// No mode without a focused element.
			IsKeyboardMode = false;
			CloseOverlay();
			_returnFocusTo = null;
			return false;
		}

		return true;
	}

	/// <summary>
	/// Leaves keyboard mode: the overlay closes and focus returns to whatever had it before
	/// keyboard mode started, or to the window when that element can no longer take it.
	/// </summary>
	public void ExitKeyboardMode()
	{
		// Cleared before focus moves: moving focus out raises IsKeyboardFocusWithinChanged, and
		// that handler must not find the element and arm an activation restore as well.
		IInputElement? target = _returnFocusTo;
		_returnFocusTo = null;
		// When focus is not inside the bar, it is left where it is and only the mode and the
		// overlay are reset.
		if (IsKeyboardFocusWithin)
		{
			// The window takes focus when there is no element to return to, it is hidden, it lies
			// inside this bar (focus would stay in the bar), or it refuses focus.
			if (target is not UIElement element
			    || !element.IsVisible
			    || IsAncestorOf(element)
			    || !element.Focus())
			{
				if (Window.GetWindow(this) is Window fallback)
				{
					Keyboard.Focus(fallback);
				}
			}
		}

		IsKeyboardMode = false;
		CloseOverlay();
	}

	private void OnKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Only losing focus within matters here; gaining it needs no work.
		if (e.NewValue is true)
		{
			return;
		}

		// Focus left the bar. When it went to another window (or nowhere), the element that had
		// focus before keyboard mode gets it back once this window is activated again.
		IInputElement? returnTo = _returnFocusTo;
		_returnFocusTo = null;
		// A window as target or an element inside the bar would not move focus anywhere useful, so
		// neither is restored later.
		if (returnTo is UIElement element
		    && element is not Window
		    && !IsAncestorOf(element)
		    && Window.GetWindow(this) is Window window)
		{
			// If focus moved to another element of this same window, that choice stands and
			// nothing is restored; only focus in another window or none arms the restore.
			if (Keyboard.FocusedElement is not DependencyObject focused || Window.GetWindow(focused) != window)
			{
				RestoreFocusOnActivation(window, element);
			}
		}

		IsKeyboardMode = false;
		CloseOverlay();
	}

	private void RestoreFocusOnActivation(Window window, UIElement element)
	{
		// Only one restore is pending at a time: any earlier subscription is removed before the
		// new one is added.
		StopRestoreOnActivation();
		_focusOnActivate = element;
		_activateWindow = window;
		window.Activated += OnWindowActivated;
	}

	private void StopRestoreOnActivation()
	{
		if (_activateWindow is not null)
		{
			_activateWindow.Activated -= OnWindowActivated;
		}

		_activateWindow = null;
		_focusOnActivate = null;
	}

	private void OnWindowActivated(object? sender, EventArgs e)
	{
		UIElement? element = _focusOnActivate;
		Window? window = _activateWindow;
		// One-shot: the subscription is removed before acting, so later activations do not move
		// focus again.
		StopRestoreOnActivation();
		if (element is null || window is null)
		{
			return;
		}

		// Queued behind the activation's own focus handling.
		Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
		{
			// Checked when the queued call runs, since the window may have lost activation or the
			// element been hidden in the meantime.
			if (window.IsActive && element.IsVisible)
			{
				// Only when the activation did not put focus anywhere else.
				if (Keyboard.FocusedElement is null || Keyboard.FocusedElement == window)
				{
					element.Focus();
				}
			}
		});
	}

	private void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Escape || !IsKeyboardFocusWithin)
		{
			return;
		}

		// Marked handled so the Esc press does not also reach handlers further along the route.
		e.Handled = true;
		ExitKeyboardMode();
	}

	// ---- Pill click dispatch -----------------------------------------------

	private void OnPillClick(object sender, RoutedEventArgs e)
	{
		// Each pill button gets its SettingsPill as DataContext from the item template; other
		// senders are ignored.
		if (sender is not FrameworkElement { DataContext: SettingsPill pill })
		{
			return;
		}

		// The bar closes and focus is handed back before the command runs. Without focus inside,
		// only the overlay closes.
		if (IsKeyboardFocusWithin)
		{
			ExitKeyboardMode();
		}
		else
		{
			CloseOverlay();
		}

		if (pill.OpensExportSettings)
		{
			(DataContext as MainViewModel)?.Execute(CommandId.ProductionSettings);
		}
		else
		{
			(DataContext as MainViewModel)?.OpenProductionSettings(pill);
		}
	}

	/// <summary>
	/// The action itself runs through the button's bound Command; this handler only closes the bar
	/// around it.
	/// </summary>
	private void OnActionClick(object sender, RoutedEventArgs e)
	{
		if (IsKeyboardFocusWithin)
		{
			ExitKeyboardMode();
		}
		else
		{
			CloseOverlay();
		}
	}

	// ---- Strip, pin and overlay ---------------------------------------------

	private void OnStripClick(object sender, RoutedEventArgs e)
	{
		// A second strip click closes. ExitKeyboardMode moves focus only when it is inside the
		// bar, so this also works for an overlay opened by mouse.
		if (IsOverlayOpen)
		{
			ExitKeyboardMode();
			return;
		}

		// EnterKeyboardMode fails while the bar is hidden or when no button takes focus.
		// OpenOverlay still does nothing while pinned.
		if (!EnterKeyboardMode())
		{
			// Keyboard mode did not come up: the strip still opens the overlay.
			OpenOverlay();
		}
	}

	/// <summary>
	/// Read before the command runs, because the pin command can change IsPinned, and
	/// OnPinnedChanged may then end keyboard mode and move focus out of the bar.
	/// </summary>
	private void OnPinClick(object sender, RoutedEventArgs e)
	{
		// A keyboard click keeps focus in the bar; a mouse click ends keyboard mode.
		bool keyboardClick = InputManager.Current.MostRecentInputDevice is KeyboardDevice
		                     && IsKeyboardFocusWithin;
		(DataContext as MainViewModel)?.Execute(CommandId.ToggleSettingsBarPinned);
		if (!keyboardClick && IsKeyboardFocusWithin)
		{
			ExitKeyboardMode();
		}
	}

	/// <summary>
	/// Pinning closes the overlay, since the bar now stays open in the layout; unpinning ends
	/// keyboard mode when focus was inside the bar.
	/// </summary>
	private void OnPinnedChanged()
	{
		// Pinning clears the overlay flag and the click hook directly. The layout is applied once
		// at the end for both branches.
		if (IsPinned)
		{
			SetValue(IsOverlayOpenPropertyKey, false);
			UnhookOutsideClicks();
		}
		else if (IsKeyboardFocusWithin)
		{
			ExitKeyboardMode();
		}

		ApplyLayout();
	}

	private void OpenOverlay()
	{
		// A pinned bar is already open in the layout. The IsOverlayOpen guard also keeps a repeat
		// call from hooking clicks twice.
		if (IsPinned || IsOverlayOpen)
		{
			return;
		}

		SetValue(IsOverlayOpenPropertyKey, true);
		ApplyLayout();
		HookOutsideClicks();
	}

	private void CloseOverlay()
	{
		if (!IsOverlayOpen)
		{
			return;
		}

		SetValue(IsOverlayOpenPropertyKey, false);
		UnhookOutsideClicks();
		ApplyLayout();
	}

	private void ApplyLayout()
	{
		bool pinned = IsPinned;
		// Peeking means the overlay is up while unpinned. Pinned and peeking both show FullBar,
		// but only pinned keeps the strip hidden.
		bool peeking = !pinned && IsOverlayOpen;
		Strip.Visibility = pinned ? Visibility.Collapsed : Visibility.Visible;
		// While the overlay is up, its own pin button takes over.
		StripPinButton.Visibility = peeking ? Visibility.Collapsed : Visibility.Visible;
		AutomationProperties.SetHelpText(StripButton,
			peeking ? "The whole settings bar is open; Esc or F6 closes it" : "Opens the whole settings bar (F6)");
		// Out of flow, SettingsBarLayer reports no height, so FullBar floats over the work area
		// instead of pushing it down.
		Layer.InFlow = pinned;
		FullBar.Visibility = pinned || peeking ? Visibility.Visible : Visibility.Collapsed;
		if (peeking)
		{
			// The overlay floats over the work area: its own fill and a stronger stroke.
			FullBar.SetResourceReference(Border.BackgroundProperty, "UR.Surface000Brush");
			FullBar.SetResourceReference(Border.BorderBrushProperty, "UR.LineStrongBrush");
		}
		else
		{
			// Pinned: back to the fill set in markup and the normal stroke.
			FullBar.ClearValue(Border.BackgroundProperty);
			FullBar.SetResourceReference(Border.BorderBrushProperty, "UR.LineBrush");
		}
	}

	private void HookOutsideClicks()
	{
		// Unhooking first means the handler is never subscribed twice, and a window from an
		// earlier hook is released.
		UnhookOutsideClicks();
		// Null while the control is not in a window; outside clicks are then not watched.
		_clickWindow = Window.GetWindow(this);
		if (_clickWindow is not null)
		{
			_clickWindow.PreviewMouseDown += OnWindowPreviewMouseDown;
		}
	}

	private void UnhookOutsideClicks()
	{
		if (_clickWindow is not null)
		{
			_clickWindow.PreviewMouseDown -= OnWindowPreviewMouseDown;
		}

		_clickWindow = null;
	}

	private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		// OriginalSource is the element actually hit, which can be deep inside a template;
		// IsInside walks up from it to this control.
		if (!IsOverlayOpen || IsInside(e.OriginalSource as DependencyObject))
		{
			return;
		}

		// A click outside the bar closes the overlay and ends keyboard mode.
		ExitKeyboardMode();
	}

	private bool IsInside(DependencyObject? element)
	{
		for (var current = element; current is not null; current = ParentOf(current))
		{
			if (ReferenceEquals(current, this))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Text elements such as a Run have only a logical parent, and a visual without a visual parent
	/// falls back to its logical one, so the walk up continues across both trees.
	/// </summary>
	private static DependencyObject? ParentOf(DependencyObject element)
		=> element is Visual or System.Windows.Media.Media3D.Visual3D
			? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
			: LogicalTreeHelper.GetParent(element);

	/// <summary>
	/// Depth-first walk of GroupList's visual tree. Children are pushed in reverse so they pop in
	/// order, and the walk does not descend into a button once one is found. It finds nothing until
	/// the item containers have been generated and laid out.
	/// </summary>
	private IEnumerable<Button> Pills()
	{
		var pending = new Stack<DependencyObject>();
		pending.Push(GroupList);
		while (pending.Count > 0)
		{
			DependencyObject current = pending.Pop();
			if (current is Button button)
			{
				yield return button;
				continue;
			}

			for (int index = VisualTreeHelper.GetChildrenCount(current) - 1; index >= 0; index--)
			{
				pending.Push(VisualTreeHelper.GetChild(current, index));
			}
		}
	}
}

/// <summary>
/// Hosts the settings bar: every child is arranged at the top with the full width and its desired
/// height. In flow (pinned), the panel reports the tallest child's height; otherwise it reports no
/// height, so the bar overlays the content below without taking layout space.
/// </summary>
public sealed class SettingsBarLayer : Panel
{
	/// <summary>
	/// AffectsMeasure: switching InFlow re-measures the panel, so the reported height changes
	/// between the child's height and zero.
	/// </summary>
	public static readonly DependencyProperty InFlowProperty = DependencyProperty.Register(
		nameof(InFlow), typeof(bool), typeof(SettingsBarLayer),
		new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsMeasure));

	public bool InFlow
	{
		get => (bool)GetValue(InFlowProperty);
		set => SetValue(InFlowProperty, value);
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		double height = 0;
		foreach (UIElement child in InternalChildren)
		{
			// Children get the full width and unlimited height, so DesiredSize.Height is the bar's
			// natural height in both modes.
			child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
			if (InFlow)
			{
				height = Math.Max(height, child.DesiredSize.Height);
			}
		}

		// Example: a child needing 48 makes the panel report 48 in flow and 0 out of flow. The
		// arrange below still gives that child 48, so it draws over what follows.
		return new Size(0, height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		foreach (UIElement child in InternalChildren)
		{
			child.Arrange(new Rect(0, 0, finalSize.Width, child.DesiredSize.Height));
		}

		return finalSize;
	}
}
