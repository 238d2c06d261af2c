namespace SelsaRel.App.Services.Monitoring;

/// <summary>
/// Receives the runs <see cref="MeterLayout.TraceHistory{TSink}"/> traces through one series of a
/// <see cref="ProcessorHistory"/>, in the meter's own coordinates, so the drawing stays out of the
/// layout arithmetic.
/// </summary>
public interface IHistoryGraphSink
{
    /// <summary>Starts a run at its first point; <paramref name="baseline"/> is the bottom of the cell.</summary>
    void BeginRun(double x, double y, double baseline);

    /// <summary>Extends the current run to the next point.</summary>
    void LineTo(double x, double y);

    /// <summary>Ends the current run at its last point's <paramref name="x"/>, down on <paramref name="baseline"/>.</summary>
    void EndRun(double x, double baseline);
}
