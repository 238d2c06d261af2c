namespace SelsaRel.Core.Export;

/// <summary>Which digests a writer computes of a file as it writes it.</summary>
[Flags]
public enum FileHashes
{
    None = 0,
    Sha256 = 1,
}
