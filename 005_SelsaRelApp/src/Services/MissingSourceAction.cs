namespace SelsaRel.App.Services;

/// <summary>What the person chose for a source PDF that isn't where the project last saw it (see <see cref="MissingSourceChoice"/>).</summary>
public enum MissingSourceAction
{
    /// <summary>The file was found elsewhere; <see cref="MissingSourceChoice.Path"/> says where.</summary>
    Located,
    /// <summary>Open the project without this file.</summary>
    Skip,
    /// <summary>Open the project without this file or any other missing one.</summary>
    SkipAll,
    /// <summary>Don't open the project.</summary>
    CancelOpening,
}
