/*
 * Records the tick count of the latest key, button, wheel, touch or stylus-press input anywhere in
 * the app, so autosave code can measure idle time by comparing LastInput with the current tick
 * count. Attach stamps the current time and subscribes; Detach unsubscribes and makes LastInput
 * null.
 */
using System.Windows.Input;

namespace SelsaRel.App.Services;

/// <summary>
/// The single point of truth for "is anyone touching the mouse or keyboard" — every keystroke
/// and click through any window or dialog passes through WPF's input manager, so one
/// PreProcessInput subscription sees all of it. The subscription lives on the WPF dispatcher, and
/// the timestamp moves through volatile reads and writes.
/// </summary>
public sealed class AutoSaveInputMonitor
{
	/// <summary>
	/// Idle time is TickCount64 now minus this stamp: a stamp of 120000 read at 150000 means 30
	/// seconds idle, unaffected by changes to the wall clock.
	/// </summary>
	private long _lastInputMilliseconds; // Environment.TickCount64 of the last qualifying event
	/// <summary>
	/// Guards Attach and Detach so neither one subscribes or unsubscribes twice.
	/// </summary>
	private bool _attached;

	/// <summary>
	/// The Environment.TickCount64 stamp of the last qualifying input, as a TimeSpan on a monotonic clock;
	/// null until <see cref="Attach"/> (and again after <see cref="Detach"/>).
	/// </summary>
	public TimeSpan? LastInput => _attached
		? TimeSpan.FromMilliseconds(Volatile.Read(ref _lastInputMilliseconds))
		: null;

	/// <summary>Starts observing. Stamps "now" so a fresh monitor reads as active from the first moment.</summary>
	public void Attach()
	{
		if (_attached)
			return;
		// Stamping before subscribing means LastInput never reports a leftover value from an
		// earlier attachment.
		Volatile.Write(ref _lastInputMilliseconds, Environment.TickCount64);
		// InputManager.Current belongs to the calling thread, so Attach and Detach have to run on
		// the UI thread for the handler to see its input.
		InputManager.Current.PreProcessInput += OnPreProcessInput;
		_attached = true;
	}

	public void Detach()
	{
		if (!_attached)
			return;
		InputManager.Current.PreProcessInput -= OnPreProcessInput;
		_attached = false;
	}

	private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
	{
		// Movement never counts as activity: only keys, clicks, the wheel, touch and stylus presses do.
		var input = e.StagingItem.Input;
		if (input is KeyEventArgs or MouseButtonEventArgs or MouseWheelEventArgs or TouchEventArgs
			or StylusDownEventArgs or StylusButtonEventArgs)
			Volatile.Write(ref _lastInputMilliseconds, Environment.TickCount64);
	}
}
