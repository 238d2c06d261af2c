namespace SelsaRel.Core.Persistence;

/// <summary>Where a recovery write landed, as <see cref="RecoveryCopyPolicy.NoteWritten"/> reports it.</summary>
public enum RecoveryCopyLanding
{
    /// <summary>At the place the settings chose.</summary>
    AtChosenPlace,
    /// <summary>In the profile copy, because the plan already sent it there.</summary>
    Diverted,
    /// <summary>In the profile copy after the chosen place failed; later writes follow for a while.</summary>
    Redirected,
    /// <summary>In the profile copy, because a copy from an earlier session stands at the chosen place.</summary>
    HeldBack,
    /// <summary>The untitled copy of a project that has no file yet.</summary>
    Untitled,
}
