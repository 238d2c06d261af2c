namespace SelsaRel.App.Services;

/// <summary>What kind of line an <see cref="ExportLogEntry"/> is.</summary>
public enum ExportLogKind
{
    /// <summary>A step started or finished.</summary>
    Step,

    /// <summary>A signpost of the run, such as a retried job or a note.</summary>
    Milestone,

    /// <summary>A periodic progress line.</summary>
    Progress,

    /// <summary>A pace switch or a resume from sleep.</summary>
    Mode,

    /// <summary>An issue of the run.</summary>
    Issue,

    /// <summary>OCR failures grouped into one line.</summary>
    OcrFailures,
}
