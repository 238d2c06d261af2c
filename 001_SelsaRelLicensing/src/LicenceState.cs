/*
 * Defines the states a licence check can end in and the two licence editions.
 */
namespace SelsaRel.Licensing;


public enum LicenceState
{
    /// <summary>No stored token, or the token does not verify.</summary>
    Unlicensed,

    /// <summary>The token verified but is not for this product, this machine, or this time.</summary>
    Invalid,

    /// <summary>Licensed, but the major version running is newer than the licence covers.</summary>
    VersionNotCovered,

    /// <summary>A trial, and the stored window has not run out.</summary>
    TrialActive,

    /// <summary>The trial has run out on this machine.</summary>
    TrialEnded,

    /// <summary>Pro, within any time limit it carries.</summary>
    ProActive,

    /// <summary>Pro, but an online check-in is required.</summary>
    CheckInRequired,
}

/// <summary>
/// LicenceFile.Create uses the edition to pick Trial or Pro wording and to decide whether an
/// offline licence gets an Expires line.
/// </summary>
public enum LicenceEdition
{
    Trial,
    Pro,
}
