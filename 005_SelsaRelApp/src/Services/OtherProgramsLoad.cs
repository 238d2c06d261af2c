/*
 * Watches the share of the processor other programs take while an export runs, averaged over the
 * last Window of monitor samples, and words a note for the time-left line when that share is high
 * enough to slow the export. Samples without a share leave the average as it is.
 */
using SelsaRel.App.Services.Monitoring;

namespace SelsaRel.App.Services;

/// <summary>The other programs' load on the processor, as a note on the time left.</summary>
public sealed class OtherProgramsLoad
{
    /// <summary>The span the share is averaged over.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    /// <summary>The average share from which the note is shown.</summary>
    public const double NoteShare = 0.25;

    private readonly Queue<(TimeSpan At, double Share)> _samples = new();

    /// <summary>Takes one sample's share of the machine that other programs used; null when it wasn't measured.</summary>
    public void Observe(double? otherPrograms, TimeSpan at)
    {
        if (otherPrograms is not { } share || !double.IsFinite(share))
        {
            return;
        }

        _samples.Enqueue((at, share));
        while (_samples.Count > 0 && at - _samples.Peek().At > Window)
        {
            _samples.Dequeue();
        }
    }

    /// <summary>The note, or null while other programs leave the processor to the export.</summary>
    public string? Note()
    {
        if (_samples.Count == 0)
        {
            return null;
        }

        var average = _samples.Average(s => s.Share);
        return average >= NoteShare
            ? "other programs are using " + MonitorText.Percent(average) + " of the processor"
            : null;
    }

    /// <summary>The basis line with the note after it; either may be empty.</summary>
    public static string Append(string basis, string? note) =>
        string.IsNullOrEmpty(note) ? basis
        : string.IsNullOrEmpty(basis) ? char.ToUpperInvariant(note[0]) + note[1..]
        : basis + " · " + note;

    /// <summary>Forgets the samples, for a new run.</summary>
    public void Reset() => _samples.Clear();
}
