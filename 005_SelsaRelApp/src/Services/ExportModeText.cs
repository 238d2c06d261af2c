/*
 * Turns requested background settings and a snapshot of worker activity into the export window's
 * status wording. ExportModeReadBack.From tallies only the live export slots: how many are busy,
 * which priority each reports, and whether each reports Efficiency mode and background mode.
 * ModeRow, ProcessingRow, ToggleStatus and Chip word what was picked. ModeLine and IsSettling word
 * what the slots report back, passing the read-back to Priority and Efficiency, which never claim
 * a setting no slot has reported. Every count goes through N, formatted for the given provider,
 * which defaults to the current culture.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SelsaRel.Pdf;
using SelsaRel.Workers;

namespace SelsaRel.App.Services;

/// <summary>A snapshot of the per-slot activity, read back as what the slots are really doing.</summary>
/// <remarks>
/// <para>The pool's counts are a quota and they say nothing about whether the OS has actually lowered the
/// priorities or switched on Efficiency mode: a slot sets its own priority between pages, so the truth lags a
/// click. The line therefore describes the slots' scheduling settings as read back from the activity.</para>
/// </remarks>
public readonly record struct ExportModeReadBack(
    int Busy,
    int Read,
    int Idle,
    int BelowNormal,
    int OtherClass,
    int EfficiencyOn,
    int EfficiencyOff,
    int InBackgroundMode)
{
    /// <summary>The priority that dominates among the read slots, when it is neither idle nor below normal.</summary>
    public ProcessPriorityClass? Other { get; init; }

    /// <summary>Reads the scheduling a snapshot describes, counting the busy export slots only.</summary>
    public static ExportModeReadBack From(IReadOnlyList<WorkerActivity>? activity)
    {
        // A null snapshot gives all-zero counts and a null Other, so ModeLine takes its busy count
        // from the stats alone and says the requested priority plainly.
        if (activity is null)
        {
            return default;
        }

        var busy = 0;
        var read = 0;
        var idle = 0;
        var belowNormal = 0;
        var otherClass = 0;
        var efficiencyOn = 0;
        var efficiencyOff = 0;
        var inBackgroundMode = 0;
        // Counts each priority class other than Idle and BelowNormal, so that Other can name the
        // most common of them.
        var others = new Dictionary<ProcessPriorityClass, int>();

        foreach (var slot in activity)
        {
            var job = slot.Job;
            // A slot with no job, a job of another priority, or a canceled job adds to no counter
            // at all, not even Busy.
            if (job is null || job.Priority != JobPriority.Export || job.Canceled)
            {
                continue;
            }

            // Busy is counted before the scheduling check, so a slot with a null Scheduling is
            // busy but never read, and Read can be lower than Busy.
            busy++;
            var scheduling = slot.Scheduling;
            if (scheduling is null)
            {
                continue;
            }

            if (scheduling.Background)
            {
                inBackgroundMode++;
            }

            // EfficiencyMode is a nullable bool: a null value adds to neither counter, so
            // EfficiencyOn plus EfficiencyOff can be lower than Busy.
            if (scheduling.EfficiencyMode == true)
            {
                efficiencyOn++;
            }
            else if (scheduling.EfficiencyMode == false)
            {
                efficiencyOff++;
            }

            // A slot with no priority class still counted toward the background and efficiency
            // tallies above; it only stays out of Read.
            if (scheduling.PriorityClass is not { } priority)
            {
                continue;
            }

            read++;
            switch (priority)
            {
                case ProcessPriorityClass.Idle:
                    idle++;
                    break;
                case ProcessPriorityClass.BelowNormal:
                    belowNormal++;
                    break;
                default:
                    otherClass++;
                    // Example: two slots at Normal and one at AboveNormal give OtherClass 3 and
                    // others {Normal: 2, AboveNormal: 1}.
                    others[priority] = others.GetValueOrDefault(priority) + 1;
                    break;
            }
        }

        // MaxBy picks the class with the highest count, so the example above gives Other = Normal;
        // a tie goes to whichever entry enumerates first.
        return new ExportModeReadBack(busy, read, idle, belowNormal, otherClass,
            efficiencyOn, efficiencyOff, inBackgroundMode)
        {
            Other = others.Count == 0 ? null : others.MaxBy(pair => pair.Value).Key,
        };
    }
}

/// <summary>The words the checkbox-and-status rail of the export window says its background mode with.</summary>
/// <remarks>
/// Pulled out of the window for the same reason <see cref="EtaText"/> is: a test can read the words back
/// without a window or a pool. <see cref="ModeLine"/> reads what the slots report rather than what was requested.
/// </remarks>
public static class ExportModeText
{
    /// <summary>The secondary chip shown while the background runs.</summary>
    public const string BackgroundChip = "BACKGROUND";

    /// <summary>The secondary chip shown at normal priority.</summary>
    public const string FullSpeedChip = "FULL SPEED";

    /// <summary>The checkbox's own line: the mode, the worker count and the priority or Efficiency mode.</summary>
    /// <remarks>Without process workers the line is <see cref="InProcessRow"/>; without a background limit the
    /// background uses half the workers, at least one.</remarks>
    public static string ModeRow(bool background, int workers, int? backgroundLimit, bool inProcess = false,
        IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;
        // In-process mode is checked first, so it overrides both the background flag and the
        // worker count.
        if (inProcess)
        {
            return InProcessRow;
        }

        if (!background)
        {
            // Example: workers 1 gives "Full speed · 1 worker · below-normal priority".
            return "Full speed · " + N(workers, provider) + " " + (workers == 1 ? "worker" : "workers") + " · below-normal priority";
        }

        // With no limit, half the workers rounded down, but at least one: 5 workers give 2, and 1
        // worker gives 0, which becomes 1.
        var limit = backgroundLimit ?? Math.Max(1, workers / 2);
        // The limit is kept within one and the worker count, and the top is at least one even with
        // zero workers. Example: limit 10 with 4 workers gives "Background · 4 of 4 workers ·
        // Efficiency mode"; the plural follows workers, not the limit.
        limit = Math.Clamp(limit, 1, Math.Max(1, workers));
        return "Background · " + N(limit, provider) + " of " + N(workers, provider) + " " + (workers == 1 ? "worker" : "workers") + " · Efficiency mode";
    }

    /// <summary>The chip for a state: in-process, background or full speed.</summary>
    public static string Chip(bool background, bool inProcess = false) =>
        inProcess ? InProcessChip : background ? BackgroundChip : FullSpeedChip;

    /// <summary>The chip the rail shows when the pool could not start process workers and the work runs in SelsaRel itself.</summary>
    public const string InProcessChip = "IN SELSAREL";

    /// <summary>The checkbox's line under an in-process run: there are no process workers and no priority to set.</summary>
    public const string InProcessRow = "Inside SelsaRel · one document at a time";

    /// <summary>The checkbox's tooltip when the pool could not start process workers: a checkbox must explain itself.</summary>
    public const string FallbackToolTip =
        "The worker processes couldn't start, so the export runs inside SelsaRel, sharing the viewer's PDF engine: the background would stall page flips.";

    /// <summary>The checkbox's tooltip when it is available.</summary>
    public const string ToggleHelp =
        "Fewer workers at idle priority in Windows' Efficiency mode: other programs come first. Switch it at any time, also during a run; the output is the same. Alt+B.";

    /// <summary>The export's processing row: how many documents at once, and in what mode.</summary>
    /// <remarks>
    /// The background row names the efficiency cores when there are any, so the count says how it relates
    /// to them.
    /// </remarks>
    public static string ProcessingRow(bool background, string workersText, int workers, int? backgroundLimit,
        int efficiencyCores = 0, IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;
        // At full speed the caller's workersText is used as it is; workers, backgroundLimit and
        // efficiencyCores play no part.
        if (!background)
        {
            return "Full speed · " + workersText + " · PDFs, text and OCR in parallel · below-normal priority";
        }

        string window;
        if (backgroundLimit is { } limit)
        {
            // Same clamp as ModeRow. With 8 workers and 4 efficiency cores, limit 6 gives "6 of 8
            // workers (all 4 efficiency cores)" and limit 2 gives "2 of 8 workers (2 of 4
            // efficiency cores)".
            limit = Math.Clamp(limit, 1, Math.Max(1, workers));
            var count = N(limit, provider) + " of " + Workers(workers, provider);
            window = efficiencyCores <= 0
                ? count
                : limit >= efficiencyCores
                    ? count + " (all " + N(efficiencyCores, provider) + " efficiency cores)"
                    : count + " (" + N(limit, provider) + " of " + N(efficiencyCores, provider) + " efficiency cores)";
        }
        else
        {
            // With no limit no number is stated; only the wording changes, depending on whether
            // there are efficiency cores.
            window = efficiencyCores > 0 ? "the efficiency cores' worth of workers" : "half the workers";
        }
        return "Background · " + window + " · idle priority · Efficiency mode";
    }

    /// <summary>The checkbox's own summary of what is on, for a screen reader.</summary>
    /// <remarks>Names the mode, the worker count and the priority; in the background the count is the clamped limit
    /// when there is one.</remarks>
    public static string ToggleStatus(bool background, int workers, int? backgroundLimit,
        IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;
        // Only a background run with a limit is clamped; otherwise the raw worker count is spoken,
        // so zero gives "0 workers".
        var count = background && backgroundLimit is { } limit
            ? Math.Clamp(limit, 1, Math.Max(1, workers))
            : workers;
        return background
            ? "On: " + Workers(count, provider) + ", idle priority"
            : "Off: " + Workers(count, provider) + ", below-normal priority";
    }

    /// <summary>The "switching" status: the picks apply on the spot, but the slots set their own priorities between pages.</summary>
    public static string Switching(bool background) =>
        background ? "Switching to the background: pages under way finish first" : "Switching to full speed: waiting pages start at once";

    /// <summary>True while the slots have not yet taken up the picked mode, so reads would lie about it.</summary>
    /// <remarks>
    /// Either direction: more export slots busy than the background's limit, or scheduled slots not yet in
    /// background mode; after switching to full speed, slots still in background mode.
    /// </remarks>
    public static bool IsSettling(bool background, WorkerPoolStats? stats, IReadOnlyList<WorkerActivity>? activity)
    {
        // In the background the state is settling when the pool runs more export jobs than a
        // positive limit, or when fewer slots report background mode than ScheduledBusy counts.
        // Example: 3 scheduled busy slots with 2 in background mode give true. Null stats or a
        // limit of zero skip the quota check.
        var readBack = ExportModeReadBack.From(activity);
        if (background)
        {
            return stats is { ExportLimit: > 0 } && stats.BusyExport > stats.ExportLimit
                || readBack.InBackgroundMode < ScheduledBusy(activity);
        }

        // At full speed, any slot still reporting background mode means the switch has not landed.
        return readBack.InBackgroundMode > 0;
    }

    /// <summary>The picker's own status line: how many workers are busy, and whose priorities are already real.</summary>
    /// <remarks>The busy count comes from the pool's <paramref name="stats"/> when there are any, else from the
    /// activity; the priorities and Efficiency mode are read back from the activity, and a slot that has not
    /// reported yet is said as "not reported" rather than assumed.</remarks>
    public static string ModeLine(bool background, int workers, WorkerPoolStats? stats,
        IReadOnlyList<WorkerActivity>? activity, bool switching, IFormatProvider? provider = null)
    {
        // While switching, nothing is read, because the reports still describe the old mode.
        if (switching)
        {
            return Switching(background);
        }

        provider ??= CultureInfo.CurrentCulture;
        var readBack = ExportModeReadBack.From(activity);
        // The pool's busy count wins over the read-back's, which only counts slots in this
        // snapshot.
        var busy = stats?.BusyExport ?? readBack.Busy;
        // The total is never below busy, so 5 busy with 4 workers reads "5 of 5 workers busy"
        // rather than "5 of 4".
        var total = Math.Max(workers, busy);
        var counter = N(busy, provider) + " of " + N(total, provider) + " " + (total == 1 ? "worker" : "workers") + " busy";

        // Only the background line adds the Efficiency part; both lines word the priority through
        // Priority.
        return background
            ? counter + " · " + Priority(readBack, ProcessPriorityClass.Idle, readBack.Idle, provider)
                + " · " + Efficiency(readBack, provider)
            : counter + " · " + Priority(readBack, ProcessPriorityClass.BelowNormal, readBack.BelowNormal, provider);
    }

    /// <summary>The success page's suffix: how much of the run's time was spent in the background.</summary>
    /// <remarks>
    /// Nothing when less than a second ran in the background.
    /// </remarks>
    public static string ResultSuffix(TimeSpan inBackground) =>
        inBackground >= TimeSpan.FromSeconds(1)
            ? " (" + EtaText.Elapsed(inBackground) + " of it in the background)"
            : "";

    /// <summary>Shortens a long name in the middle, so the start and the end (which usually carry the point) both show.</summary>
    public static string TrimMiddle(string text, int maxChars)
    {
        // A null text is treated as empty and returned as it is.
        text ??= "";
        // A maxChars below 5 turns trimming off, so the text comes back whole even when it is
        // longer.
        if (maxChars < 5 || text.Length <= maxChars)
        {
            return text;
        }

        // One character is kept for the ellipsis, and the head gets two fifths, rounded down.
        // Example: maxChars 11 gives room 10, head 4 and tail 6, so the result is 11 characters.
        var room = maxChars - 1;
        var head = room * 2 / 5;
        var tail = room - head;
        return text[..head] + "…" + text[^tail..];
    }

    /// <summary>The read-back, said plainly: one priority has won, and a straggle is said in its own words.</summary>
    private static string Priority(ExportModeReadBack readBack, ProcessPriorityClass wanted, int granted, IFormatProvider provider)
    {
        var class_ = wanted == ProcessPriorityClass.Idle ? "idle priority" : "below-normal priority";
        // No slot reported a priority; with busy slots this is said outright, and with none the
        // requested class is shown.
        if (readBack.Read == 0)
        {
            // Busy slots that report no priority are never presented as having the requested one.
            return readBack.Busy > 0 ? "priority not reported" : class_;
        }

        // Every slot that reported has the requested class.
        if (granted == readBack.Read)
        {
            return class_;
        }

        // With no third class reported, the stragglers must hold the other of the two requested
        // classes. Example: wanted Idle, Read 3, Idle 2, BelowNormal 1 gives "idle priority for 2
        // of 3; Windows kept 1 at below-normal". When any slot reported a third class, that
        // dominant class is named instead.
        var straggling = readBack.Read - granted;
        var kept = readBack.Other switch
        {
            { } other => PriorityName(other),
            _ => wanted == ProcessPriorityClass.Idle ? "below-normal" : "idle",
        };
        return class_ + " for " + N(granted, provider) + " of " + N(readBack.Read, provider) + "; Windows kept "
            + N(straggling, provider) + " at " + kept;
    }

    /// <summary>Whether the slots are on Efficiency mode, to the degree the read-back supports.</summary>
    private static string Efficiency(ExportModeReadBack readBack, IFormatProvider provider)
    {
        // Only slots that reported an Efficiency value count, so unreported ones are not counted
        // as off.
        var switched = readBack.EfficiencyOn + readBack.EfficiencyOff;
        if (switched == 0)
        {
            return readBack.Busy > 0 ? "Efficiency mode not reported" : "Efficiency mode";
        }

        // Example: On 2 and Off 1 give "Efficiency mode for 2 of 3".
        return readBack.EfficiencyOff == 0
            ? "Efficiency mode"
            : "Efficiency mode for " + N(readBack.EfficiencyOn, provider) + " of " + N(switched, provider);
    }

    /// <summary>The spoken name of a class the count line is asked about.</summary>
    private static string PriorityName(ProcessPriorityClass priority) => priority switch
    {
        ProcessPriorityClass.Idle => "idle",
        ProcessPriorityClass.BelowNormal => "below-normal",
        ProcessPriorityClass.AboveNormal => "above-normal",
        ProcessPriorityClass.High => "high",
        ProcessPriorityClass.RealTime => "real-time",
        _ => "normal",
    };

    /// <summary>The busy slots the picked mode has handed its own priority; in-process ones (a null Scheduling) keep theirs.</summary>
    private static int ScheduledBusy(IReadOnlyList<WorkerActivity>? activity) =>
        activity?.Count(slot => slot.Job is { Priority: JobPriority.Export, Canceled: false } && slot.Scheduling is not null) ?? 0;

    /// <summary>
    /// "N0" gives group separators and no decimals in the provider's culture, for example 1,234 in
    /// English.
    /// </summary>
    private static string N(int value, IFormatProvider provider) => value.ToString("N0", provider);

    /// <summary>
    /// The plural follows the formatted count: 1 gives "1 worker", and 0 gives "0 workers".
    /// </summary>
    private static string Workers(int count, IFormatProvider provider) =>
        N(count, provider) + (count == 1 ? " worker" : " workers");
}
