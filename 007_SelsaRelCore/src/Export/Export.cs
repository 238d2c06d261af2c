/*
 * Groups the values that a manifest rendering consumes and the figures it reports back.
 * ManifestInput bundles the project snapshot, layout, field templates, digests, timings, warnings
 * and a list of ManifestLoadFile entries, each of which carries its own ManifestDelimitedLayout.
 * ManifestWriteStats is the separate result describing one successful write.
 */
namespace SelsaRel.Core.Export;

using System;
using System.Collections.Generic;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;

/// <summary>The delimited layout of a load file as recorded in the manifest.</summary>
internal sealed record ManifestDelimitedLayout(bool HeaderRow, string Field, string Quote, string? Newline);

/// <summary>One delimited load file recorded in the manifest rendering.</summary>
internal sealed record ManifestLoadFile(
    string Kind,
    string Path,
    string Encoding,
    bool ByteOrderMark,
    ManifestDelimitedLayout? Delimited,
    long Length,
    byte[]? Sha256);

/// <summary>
/// Everything the export manifest rendering reads.
/// </summary>
internal sealed class ManifestInput
{
    /// <summary>
    /// Every property marked required must be set in the object initializer or the code will not
    /// compile, and init-only setters keep each property fixed once the object is built.
    /// </summary>
    public required ProjectSnapshot Snapshot { get; init; }
    public required ExportLayout Layout { get; init; }
    public required LoadFileRecordContext Context { get; init; }
    public required bool TextExported { get; init; }
    public required DateTime StartedUtc { get; init; }
    public required DateTime FinishedUtc { get; init; }
    public required AppVersionInfo Version { get; init; }
    public required string VolumeFolder { get; init; }
    public required IReadOnlyList<CompiledLoadFileTemplate> Fields { get; init; }
    public required IReadOnlyList<string> FieldNames { get; init; }
    public required ProducedFileDigests PdfDigests { get; init; }
    /// <summary>
    /// TextDigests is the only digest set that can be null; PdfDigests must always be supplied.
    /// </summary>
    public ProducedFileDigests? TextDigests { get; init; }
    /// <summary>
    /// Whether the produced files were hashed during the run.
    /// </summary>
    public required bool HashProducedFiles { get; init; }
    public required IReadOnlyList<SourceFile> Sources { get; init; }
    public required IReadOnlyList<SourceHashResult> SourceResults { get; init; }
    public required bool HashSources { get; init; }
    public required IReadOnlyList<ManifestLoadFile> LoadFiles { get; init; }
    public required IReadOnlyList<string> LeftoverFiles { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    public required bool Indented { get; init; }
}

/// <summary>
/// The byte accounting of one successful manifest write: the number of bytes written,
/// and the high-water count of bytes pending while rendering.
/// </summary>
internal readonly record struct ManifestWriteStats(long BytesWritten, long MaxBytesPending);
