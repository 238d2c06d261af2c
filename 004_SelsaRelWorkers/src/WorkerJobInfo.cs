namespace SelsaRel.Workers;

using System;
using SelsaRel.Pdf;

/// <summary>
/// What a slot is actually doing.
/// </summary>
public sealed record WorkerJobInfo(
    long Id,
    WorkerJobKind Kind,
    JobPriority Priority,
    string SourcePath,
    int? SourcePageIndex,
    string? OutputPath,
    int? PageCount,
    DateTime StartedUtc,
    TimeSpan Elapsed,
    int Attempt,
    bool Canceled
);
