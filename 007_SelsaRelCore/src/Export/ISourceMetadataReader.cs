namespace SelsaRel.Core.Export;

/// <summary>
/// Reads the metadata one source file carries (ADR 0012). A reader may report
/// failure through <see cref="SourceMetadata.ReadFailure"/>.
/// </summary>
public interface ISourceMetadataReader
{
    /// <summary>
    /// Reads allowed in flight for one batch. Defaults to one; implementations
    /// may override it.
    /// </summary>
    int MaxParallelism => 1;

    /// <param name="sourceId">
    /// The DataGrid's stable source row id. The metadata workflow indexes by id
    /// alone (ADR 0012) -- there is no source index inside the API.
    /// </param>
    /// <param name="sourcePath">Source file path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    SourceMetadata Read(int sourceId, string sourcePath, CancellationToken cancellationToken = default);
}
