/*
 * Bundles one sampling's per-processor and machine-wide counters, either of which may be null on
 * its own. None is a single shared instance with both parts absent.
 */
namespace SelsaRel.App.Services.Monitoring;

using System.Collections.Generic;

/// <summary>The counters a single sampling of the processor returned, everything it reported and nothing it could not.</summary>
/// <remarks>
/// A machine whose counters could not be opened leaves both parts absent, so the figures are simply missing and not
/// zero, which would read as a machine doing nothing.
/// </remarks>
/// <param name="PerProcessor">The counters of each processor, in the order the system reports them.</param>
/// <param name="Total">The counters the operating system keeps for the whole machine.</param>
public sealed record ProcessorTimesReading(
    IReadOnlyList<ProcessorTimes>? PerProcessor,
    ProcessorTimes? Total)
{
    /// <summary>Gets the reading of a machine whose counters could not be opened, every part of it absent.</summary>
    public static ProcessorTimesReading None
    {
        // Get-only with an initializer, so the same instance is built once and returned on every
        // access, and as a record it equals any other reading whose parts are both null.
        get;
    } = new(null, null);
}
