using System.Collections.Generic;

namespace SelsaRel.Core.Export;

/// <summary>
/// What a PDF writer produced & measured while writing it: the size & the
/// SHA-256 digest of the file, plus, when a Bates stamp was in play, which
/// pages that number didn't fit across.
///
/// An outcome the writer can fairly be asking the core to record — computing
/// it costs nothing while the file is being written anyway, & the core hashing
/// it afterwards would mean reading an arbitrarily large file back in — rather
/// than one of the core's own decisions.
/// </summary>
/// <param name="Length">The file's size in bytes, or -1 when unknown.</param>
/// <param name="Sha256">The SHA-256 digest of the file, or null when it wasn't computed.</param>
public readonly record struct WrittenFile(long Length, byte[]? Sha256 = null)
{
    /// <summary>The produced pages whose Bates numbers don't fit across the page, or null/empty.</summary>
    public IReadOnlyList<int>? StampsNotFitting { get; init; }

    /// <summary>How many produced pages were stamped this run, when the writer reports it.</summary>
    public int? StampedPages { get; init; }

    /// <summary>How many pages a monitored stamp's check actually laid the number out on, when the writer reports it.</summary>
    public int? CheckedPages { get; init; }
}
