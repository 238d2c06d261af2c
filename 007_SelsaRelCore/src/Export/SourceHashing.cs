namespace SelsaRel.Core.Export;

/// <summary>The outcome of hashing one registered source file.</summary>
internal sealed record SourceHashResult(
    long? Size,
    DateTime? ModifiedUtc,
    byte[]? Sha256,
    SourceHashFailure? Failure,
    string? Message);

/// <summary>Progress to the UI: files and bytes checked so far.</summary>
internal readonly record struct SourceHashProgress(
    bool Checking,
    int Done,
    int Total,
    long BytesDone,
    long BytesTotal);
