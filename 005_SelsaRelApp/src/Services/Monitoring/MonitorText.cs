/*
 * Words the processor panel from a ProcessorLayout and, where there is one, a MonitorSample. It
 * covers the layout notes, the core-count line, the panel header with its busy figures, and the
 * whole-PC bar's name. Every LayoutNotes overload leads to the three-argument one. Counts are
 * formatted as N0 in the current culture; only CoreCount accepts another provider.
 */
using System.Globalization;

namespace SelsaRel.App.Services.Monitoring;

/// <summary>The processor monitor's wording, kept out of the panel's code-behind so it is testable and one place says it.</summary>
public static class MonitorText
{
    /// <summary>The tooltip that explains what the figure means, and why it is not Task Manager's.</summary>
    public const string CpuFigureToolTip =
        "Time busy: the share of each second a logical processor spent running something, " +
        "as Resource Monitor shows it. Task Manager shows \"utility\", which is scaled by the " +
        "processor's clock speed, so its numbers can differ.";

    /// <summary>The note that tells a reader an idle sibling hyper-thread is not a bug.</summary>
    public const string SmtNote =
        "One worker per physical core: each core's second thread stays mostly idle by design.";

    /// <summary>The note shown when there is nothing to draw, so the panel never silently disappears.</summary>
    public const string UnreadableNote = "Processor figures can't be read on this computer.";

    /// <summary>
    /// The notes that apply to the sample's layout, read from the <b>latest sample</b>: the monitor can degrade
    /// mid-export and the tab's first layout line must not keep naming processors it stopped reading.
    /// </summary>
    public static IReadOnlyList<string> LayoutNotes(MonitorSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // This overload passes the sample's MachineSampling flag, so an Off source with machine
        // sampling reads as unreadable rather than as switched off.
        return LayoutNotes(sample.Layout, sample.Source, sample.MachineSampling);
    }

    /// <summary>The notes that apply to <paramref name="layout"/>, for the setting <paramref name="source"/> says.</summary>
    public static IReadOnlyList<string> LayoutNotes(ProcessorLayout layout, ProcessorSource source)
    {
        // Without a sample, machine sampling is taken as false, so an Off source always reads as
        // the monitor being switched off.
        return LayoutNotes(layout, source, machineSampling: false);
    }

    /// <summary>
    /// The notes that apply to <paramref name="layout"/>. Kept to what a reader can act on or must know: that the
    /// monitor is off, what its figures average over, which core quietness is normal, and when SelsaRel's own
    /// limit hides processors it could use.
    /// </summary>
    public static IReadOnlyList<string> LayoutNotes(
        ProcessorLayout layout,
        ProcessorSource source,
        bool machineSampling)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // Capacity 3 matches the most notes this method can add: one source note, the SMT note and
        // the cap note.
        List<string> notes = new(3);

        // The guarded Aggregate case must stay above the plain one. With 129 logical processors
        // the note reads "averages all 129", and with 24 it reads "Only the whole computer's
        // average". Any other source adds no source note here.
        switch (source)
        {
            case ProcessorSource.Off:
                notes.Add(machineSampling
                    ? UnreadableNote
                    : "The processor monitor is off (SELSAREL_EXPORT_MONITOR).");
                break;

            case ProcessorSource.Aggregate when layout.LogicalProcessors > ExportMonitorOptions.MaxProcessorsShown:
                notes.Add("The monitor averages all " + Number(layout.LogicalProcessors) + " logical processors.");
                break;

            case ProcessorSource.Aggregate:
                notes.Add("Only the whole computer's average can be read here.");
                break;
        }

        // The SMT note is added only when the source is not Off, so a switched-off or unreadable
        // monitor does not also explain idle sibling threads.
        if (source != ProcessorSource.Off && layout.HasSmt)
        {
            notes.Add(SmtNote);
        }

        // The cap note is added whatever the source is. For example, 8 available of 24 gives
        // "SelsaRel may use 8 of 24 processors."
        if (layout.IsCapped)
        {
            notes.Add($"SelsaRel may use {Number(layout.ProcessorsAvailable)} of {Number(layout.LogicalProcessors)} processors.");
        }

        return notes;
    }

    /// <summary>
    /// Names the machine's cores for the panel header and the per-core labels: "12 cores (4 P + 8 E) · 24 logical
    /// processors". States the hardware the monitor can see.
    /// </summary>
    public static string CoreCount(ProcessorLayout layout, IFormatProvider? provider = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // A null provider falls back to the current culture, so a thousands separator follows the
        // user's locale when the count is large enough to need one.
        provider ??= CultureInfo.CurrentCulture;
        int logical = layout.LogicalProcessors;
        string logicalPart = logical.ToString("N0", provider)
                             + " logical " + (logical == 1 ? "processor" : "processors");

        // When the core count is unknown or not positive, only the logical part is returned, such
        // as "24 logical processors". A Plain layout, whose Cores equals its logical count,
        // therefore never claims one core per thread.
        if (!layout.CoresKnown || layout.Cores <= 0)
        {
            return logicalPart;
        }

        string coresPart = layout.Cores.ToString("N0", provider) + " " + (layout.Cores == 1 ? "core" : "cores");
        if (layout.IsHybrid)
        {
            // The hybrid split counts distinct physical cores of each kind, so 4 SMT P-cores and 8
            // E-cores give "12 cores (4 P + 8 E)".
            coresPart += $" ({layout.PerformanceCores.ToString("N0", provider)} P + {layout.EfficiencyCores.ToString("N0", provider)} E)";
        }

        // One thread per core reads as "12 cores"; the logical count only adds when it differs.
        return !layout.HasSmt && logical == layout.Cores
            ? coresPart
            : coresPart + " · " + logicalPart;
    }

    /// <summary>The processor panel's header: the machine's processors, and the average busy figure.</summary>
    public static string CoreMeterName(MonitorSample? sample)
    {
        // With no sample yet there is no layout to describe, so the header is the bare title.
        if (sample is null)
        {
            return "Processors";
        }

        ProcessorLayout layout = sample.Layout;
        string cpu = "CPU: " + Number(layout.LogicalProcessors) + " logical "
                     + (layout.LogicalProcessors == 1 ? "processor" : "processors");

        // This header names distinct P-core and E-core counts, while the processor count before it
        // is logical.
        if (layout.IsHybrid)
        {
            cpu += $" ({Number(layout.PerformanceCores)} P-cores, {Number(layout.EfficiencyCores)} E-cores)";
        }

        // Off is checked before the average, so a switched-off monitor never reads "measuring…".
        if (sample.Source == ProcessorSource.Off)
        {
            return cpu + ", monitor off";
        }

        // With no average yet the header ends in "measuring…". The SelsaRel and other-programs
        // clause appears only after an average, and only when the sample carries a share.
        return sample.AverageBusy is { } average
            ? cpu + ", average " + Percent(average) + " busy"
                  + (sample.Share is { } share
                      ? $"; SelsaRel {Percent(share.Selsarel)}, other programs {Percent(share.OtherPrograms)}"
                      : "")
            : cpu + ", measuring…";
    }

    /// <summary>The whole-computer bar's automation name: the computer's runtime split for this sample.</summary>
    public static string ShareBarName(CpuShare? share)
    {
        return share is null
            ? "Whole PC"
            : $"Whole PC: SelsaRel {Percent(share.Selsarel)}, other programs {Percent(share.OtherPrograms)}, idle {Percent(share.Idle)}";
    }

    /// <summary>One decimal-free percentage for display and automation names, from a share of runtime.</summary>
    public static string Percent(double share) => CpuMath.Percent(share).ToString("N0", CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// Number always uses the current culture and, unlike CoreCount, takes no provider.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);
}
