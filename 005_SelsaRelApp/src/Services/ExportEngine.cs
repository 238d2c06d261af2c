namespace SelsaRel.App.Services;

/// <summary>
/// Which execution engine a PDF export should use.
/// </summary>
/// <param name="Workers">
/// Worker processes to spawn.
/// </param>
/// <param name="FallbackReason">
/// Null when <paramref name="Workers"/> was chosen deliberately. Non-null when the
/// in-process engine is used because a worker pool could not be used; holds the reason.
/// </param>
/// <param name="MetadataProblem">
/// Describes why the metadata payload for the workers could not be built.
/// Null when it was not a problem.
/// </param>
public sealed record ExportEngine(int Workers, string? FallbackReason, string? MetadataProblem = null)
{
    /// <summary>True when the in-process engine is used as a fallback.</summary>
    public bool InProcess => FallbackReason is not null;
}
