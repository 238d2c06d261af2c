namespace SelsaRel.Core.Export;

/// <summary>Why a registered source file could not be hashed.</summary>
public enum SourceHashFailure
{
    Missing = 0,
    Unreadable,
}
