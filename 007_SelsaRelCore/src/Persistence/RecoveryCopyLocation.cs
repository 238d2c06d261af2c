namespace SelsaRel.Core.Persistence;

/// <summary>Where recovery copies are written (see <see cref="RecoveryCopies.PathFor"/>).</summary>
public enum RecoveryCopyLocation
{
    /// <summary>The profile folder on this machine.</summary>
    Reserve,
    NextToProject,
    /// <summary>A folder of the person's choosing.</summary>
    Folder,
    Off,
}
