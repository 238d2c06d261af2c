/*
 * Checks LicenceText's tag, title suffix, edition summary and one-line wording for each
 * LicenceState. The helpers build LicenceStatus and LicenceClaims records from fixed values, so
 * between cases only the state, edition, days left, offline flag and renewal flag change.
 */
using SelsaRel.App.Services;
using SelsaRel.Licensing;

namespace SelsaRel.Tests.App;

/// <summary>The app's licence wording over the states and editions the licensing library reports.</summary>
public sealed class LicenceTextTests
{
    /// <summary>
    /// Every claim covers version 12 with the same holder; only the edition and the offline flag
    /// change, and the offline flag shows up as online or offline in EditionSummary.
    /// </summary>
    private static LicenceClaims Claims(LicenceEdition edition, bool offline) => new(
        "L1", "ABCD", "SelsaRel", edition, 12, 1, "Jane Doe", "M1", "PC1",
        DateTimeOffset.UnixEpoch, null, offline, null);

    /// <summary>
    /// Days left defaults to none and the renewal flag to false, so each case sets only what its
    /// wording depends on.
    /// </summary>
    private static LicenceStatus Status(LicenceState state, LicenceClaims? claims, int? daysLeft = null, bool renewalDue = false) =>
        new(state, claims, daysLeft, null, renewalDue, "");

    [Fact]
    public void EachLibraryStateGetsItsOwnWording()
    {
        var trial = Status(LicenceState.TrialActive, Claims(LicenceEdition.Trial, false), daysLeft: 3);
        Assert.Equal("TRIAL · 3 DAYS LEFT", LicenceText.StateTag(trial));
        Assert.Equal("Trial, 3 days left", LicenceText.TitleSuffix(trial));
        Assert.Equal("Trial, 3 days left, online", LicenceText.EditionSummary(trial));

        // A Pro licence that is due for renewal is still ProActive; the renewal flag alone
        // switches the tag and title to the renew wording and adds 'licence file expiring' to the
        // summary.
        var renewal = Status(LicenceState.ProActive, Claims(LicenceEdition.Pro, true), renewalDue: true);
        Assert.Equal("PRO · RENEW LICENCE FILE", LicenceText.StateTag(renewal));
        Assert.Equal("Renew licence file", LicenceText.TitleSuffix(renewal));
        Assert.Equal("Pro, covers 12.x, offline, licence file expiring", LicenceText.EditionSummary(renewal));

        Assert.Equal("SelsaRel trial · ended · licensed to Jane Doe",
            LicenceText.Line(Status(LicenceState.TrialEnded, Claims(LicenceEdition.Trial, false))));
        // These states are passed with null claims and still get their own wording.
        Assert.Equal("VERSION NOT COVERED", LicenceText.StateTag(Status(LicenceState.VersionNotCovered, null)));
        Assert.Equal("Licence not valid on this computer", LicenceText.Line(Status(LicenceState.Invalid, null)));
        Assert.Equal("None (not licensed)", LicenceText.EditionSummary(Status(LicenceState.Unlicensed, null)));
        Assert.Equal("CHECK-IN NEEDED", LicenceText.StateTag(Status(LicenceState.CheckInRequired, Claims(LicenceEdition.Pro, false))));
    }
}
