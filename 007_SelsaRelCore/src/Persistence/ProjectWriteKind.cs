namespace SelsaRel.Core.Persistence;

/// <summary>What a <see cref="ProjectWriteQueue"/> job writes.</summary>
public enum ProjectWriteKind
{
    Save,
    AutoSave,
    Recovery,
    DeleteRecovery,
}
