namespace SelsaRel.Core.Persistence;

/// <summary>What the person answered when offered a recovery copy (see <see cref="RecoveryCopies.Settle"/>).</summary>
public enum RecoveryAnswer
{
    /// <summary>No answer was given: nothing is discarded.</summary>
    Nothing,
    Recovered,
    Declined,
}
