/*
 * The fixed lists and labels the settings windows choose from: stamp positions as words and as
 * two-letter abbreviations, the worker counts (0 standing for the automatic count), and the date
 * formats offered for load-file tokens.
 */
using SelsaRel.App.Services;
using SelsaRel.Core.Model;

namespace SelsaRel.App.Dialogs;

/// <summary>Labels and lists for the settings' pick lists.</summary>
public static class Choices
{
    /// <summary>The date formats offered for a load-file token, the load files' default first.</summary>
    public static IReadOnlyList<string> DateFormats { get; } = ["MM/dd/yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "yyyyMMdd", "M/d/yyyy", "dd.MM.yyyy", "yyyy-MM-dd HH:mm:ss"];

    /// <summary>A stamp position in words: "Bottom right".</summary>
    public static string Label(StampPosition position) => position switch
    {
        StampPosition.BottomCenter => "Bottom centre",
        StampPosition.BottomLeft => "Bottom left",
        StampPosition.TopRight => "Top right",
        StampPosition.TopCenter => "Top centre",
        StampPosition.TopLeft => "Top left",
        _ => "Bottom right",
    };

    /// <summary>A stamp position in two letters, for a pill: "BR".</summary>
    public static string Abbreviation(StampPosition position) => position switch
    {
        StampPosition.BottomCenter => "BC",
        StampPosition.BottomLeft => "BL",
        StampPosition.TopRight => "TR",
        StampPosition.TopCenter => "TC",
        StampPosition.TopLeft => "TL",
        _ => "BR",
    };

    /// <summary>Automatic (0) and then every count from 1 to <paramref name="max"/>; the recommended count says so.</summary>
    public static IReadOnlyList<Choice<int>> WorkerCounts(int recommended, int max)
    {
        var choices = new List<Choice<int>> { new(0, "Automatic (" + WorkerPoolService.DescribeWorkers(recommended) + ")", "The recommended count for this computer") };
        for (int count = 1; count <= max; count++)
            choices.Add(new(count, WorkerPoolService.DescribeWorkers(count), count == recommended ? "Recommended" : ""));
        return choices;
    }
}
