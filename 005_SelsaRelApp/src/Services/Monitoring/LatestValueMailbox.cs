/*
 * Passes values between threads through one slot and a pending flag. Post overwrites the slot and
 * then sets the flag, and it returns true only when the flag goes from 0 to 1, which is when the
 * caller must schedule a wake-up. Take clears the flag and then empties the slot.
 */
namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// A one-slot mailbox whose consumer always takes the latest value and never sees a backlog. Used so
/// a slow UI marshal cannot stack up behind one sample per second. This is the ExportService prepared/error
/// mailbox shape, generalised.
/// </summary>
public sealed class LatestValueMailbox<T> where T : class
{
    private T? _value;
    private int _pending;

    /// <summary>
    /// Stores <paramref name="value"/> and reports whether it needs a wake-up. False means a wake-up is already
    /// queued and will read this value when it runs.
    /// </summary>
    public bool Post(T value)
    {
        ArgumentNullException.ThrowIfNull(value);

        Volatile.Write(ref _value, value);
        return Interlocked.Exchange(ref _pending, 1) == 0;
    }

    /// <summary>Takes the latest value and closes the window for the next wake-up. Null if nothing was posted.</summary>
    public T? Take()
    {
        // The flag is cleared before the slot is emptied. A Post that lands between the two steps
        // returns true, and its value is taken by this Take, so the next wake-up can find null and
        // must accept it.
        Interlocked.Exchange(ref _pending, 0);
        return Interlocked.Exchange(ref _value, null);
    }
}
