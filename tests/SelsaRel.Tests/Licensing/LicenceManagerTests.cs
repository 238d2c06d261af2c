/*
 * The licence manager as the application builds it: a file store and the Windows seat identity in
 * one folder, the service address from LicenceManager.DefaultApiBase, which SELSAREL_LICENSE_API
 * points at the refusing licence-server stand-in on loopback. No trusted key exists here, so no
 * token can pass and every run is unlicensed.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelsaRel.Licensing;
using SelsaRel.Stubs.LicenceServer;

namespace SelsaRel.Tests.Licensing;

/// <summary>
/// Shared by every test in LicenceManagerTests through IClassFixture. It starts
/// LicenceServerStandIn once and sets SELSAREL_LICENSE_API to its ApiBase before any manager is
/// built. Dispose clears the variable and stops the server.
/// </summary>
public sealed class LicenceServerFixture : IDisposable
{
    public LicenceServerFixture()
    {
        Server = LicenceServerStandIn.Start(0);
        Environment.SetEnvironmentVariable("SELSAREL_LICENSE_API", Server.ApiBase.AbsoluteUri);
    }

    public LicenceServerStandIn Server { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELSAREL_LICENSE_API", null);
        Server.Dispose();
    }
}

public sealed class LicenceManagerTests : IClassFixture<LicenceServerFixture>, IDisposable
{
    /// <summary>
    /// A fixed clock handed to every manager, so stored times and the offline request code can be
    /// compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 15, 12, 0, 30, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty store and
    /// identity folder, removed in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("selsarel-licence-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Built the way the application's LicensingService builds it.</summary>
    private LicenceManager Create(DateTimeOffset? clock = null) =>
        new(new LicenceManagerOptions("12.0.0", 12, new FileLicenceStore(_folder), new WindowsMachineIdentity(_folder),
            LicenceManager.DefaultApiBase, () => clock ?? Now, null));

    [Fact]
    public void WithNoLicence_TheRunIsUnlicensedAndLocked()
    {
        using var manager = Create();

        Assert.Equal(LicenceState.Unlicensed, manager.Status.State);
        Assert.True(manager.Status.IsLocked);
        Assert.False(manager.Status.TokenUnreadable);
    }

    [Fact]
    public void Import_RefusesAMalformedOrForeignToken_WithAMessage()
    {
        using var manager = Create();
        var machine = new WindowsMachineIdentity(_folder);

        // Three dot-separated parts whose middle part decodes to text that is not JSON, which
        // gives the Malformed problem.
        var malformed = manager.Import("UNZ1." + Base64Url.EncodeToString("not json"u8) + ".c2ln");
        // A correctly shaped token bound to this machine but signed by a key no ring trusts, which
        // gives UnknownKey.
        var foreign = manager.Import(LicenceFile.Create(ForeignToken(machine), ClaimsFor(machine)));

        Assert.Equal(("invalid_token", LicenceEvaluator.Describe(LicenceProblem.Malformed, null, false)), (malformed.ErrorCode, malformed.Message));
        Assert.Equal(("invalid_token", LicenceEvaluator.Describe(LicenceProblem.UnknownKey, null, false)), (foreign.ErrorCode, foreign.Message));
        Assert.False(malformed.Success || foreign.Success);
        // A refused import stores no token and leaves the run locked.
        Assert.Null(new FileLicenceStore(_folder).LoadToken());
        Assert.True(manager.Status.IsLocked);
    }

    [Fact]
    public async Task Activate_EndsInTheStandInsRefusal_AndLeavesTheStoreUnchanged()
    {
        using var manager = Create();

        // The key is lowercase with spaces, yet the refusal quotes its ending as TVWX, so the key
        // is normalised before use.
        var result = await manager.ActivateAsync("unzr abcde fghjk mnpqr stvwx");

        Assert.False(result.Success);
        Assert.Equal("invalid_key", result.ErrorCode);
        Assert.StartsWith("The licence service doesn't know the key ending TVWX.", result.Message);
        // The refusal writes no token, and the state stays Unlicensed.
        Assert.Null(new FileLicenceStore(_folder).LoadToken());
        Assert.Equal(LicenceState.Unlicensed, result.Status.State);
    }

    [Fact]
    public async Task Activate_RejectsAnEmptyKey_BeforeAnyCall()
    {
        using var manager = Create();

        var result = await manager.ActivateAsync("  ");

        Assert.Equal("invalid_key", result.ErrorCode);
        Assert.StartsWith("That isn't a valid licence key.", result.Message);
        // Every call to the service is preceded by a recorded attempt.
        Assert.Null(new FileLicenceStore(_folder).LoadState().LastAttempt);
    }

    [Fact]
    public void Eula_IsDueUntilAccepted_AndStaysAcceptedForANewManager()
    {
        using (var manager = Create())
        {
            Assert.True(EulaTerms.IsAcceptanceNeeded(manager.EulaAcceptance));
            // Acceptance is written to the store in the test folder, where the second manager
            // reads it back.
            Assert.True(manager.AcceptEula(EulaTerms.CurrentVersion));
            Assert.False(EulaTerms.IsAcceptanceNeeded(manager.EulaAcceptance));
        }

        using var next = Create();
        // The stored acceptance holds the terms version and the time taken from the manager's
        // clock.
        Assert.Equal(new EulaAcceptance(EulaTerms.CurrentVersion, Now), next.EulaAcceptance);
        Assert.False(EulaTerms.IsAcceptanceNeeded(next.EulaAcceptance));
    }

    [Fact]
    public void OfflineRequestCode_ForAKey_RoundTrips()
    {
        using var manager = Create();
        var machine = new WindowsMachineIdentity(_folder);

        // The key is lowercase and hyphenated; IsFor still matches the uppercase form, and
        // KeyLast4 holds its last four characters.
        var code = manager.CreateOfflineRequestCode("unzr-abcde-fghjk-mnpqr-stvwx");

        Assert.True(OfflineRequestCode.TryDecode(code, out var request));
        Assert.True(request!.IsFor("UNZR-ABCDE-FGHJK-MNPQR-STVWX"));
        // A second WindowsMachineIdentity over the same folder reports the same id and name that
        // the manager put in the code.
        Assert.Equal(
            ("TVWX", machine.MachineId, machine.MachineName, "12.0.0", Now),
            (request.KeyLast4, request.MachineId, request.MachineName, request.AppVersion, request.CreatedAt));
    }

    [Fact]
    public void ClockSetBack_BeforeTheHighWater_DoesNotExtendTime()
    {
        // Building and disposing a manager at Now records Now as the high-water time.
        using (Create(Now))
        {
        }

        // With the clock thirty days earlier, the stored high-water mark stays at Now, and
        // EffectiveTime for that earlier clock is Now.
        using var setBack = Create(Now.AddDays(-30));
        var state = new FileLicenceStore(_folder).LoadState();

        Assert.Equal(Now, state.HighWater);
        Assert.Equal(Now, LicenceEvaluator.EffectiveTime(Now.AddDays(-30), state));
    }

    /// <summary>
    /// Claims that match the foreign token's payload: the same licence id, key ending, product, Pro
    /// edition, major version 12, one seat and this machine.
    /// </summary>
    private static LicenceClaims ClaimsFor(IMachineIdentity machine) => new(
        "LIC-1", "TVWX", "SelsaRel", LicenceEdition.Pro, 12, 1, null, machine.MachineId, machine.MachineName, Now, null, true, null);

    /// <summary>A well-formed licence for this computer, signed with a throwaway key no ring trusts.</summary>
    private static string ForeignToken(IMachineIdentity machine)
    {
        // A new P-256 key on every call, never registered anywhere, so its signature can't match
        // any trusted key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["kid"] = "foreign", ["lid"] = "LIC-1", ["key4"] = "TVWX", ["product"] = "SelsaRel", ["edition"] = "pro",
            ["major"] = 12, ["seats"] = 1, ["mid"] = machine.MachineId, ["mname"] = machine.MachineName,
            ["iat"] = Now.ToUnixTimeSeconds(), ["offline"] = true,
        });
        // The signed text is the same prefix as above followed by the Base64Url payload; the
        // signature covers its ASCII bytes and is appended as a third dot-separated part.
        var signed = "UNZ1." + Base64Url.EncodeToString(payload);
        // IEEE P1363 format gives the fixed-length r and s concatenation rather than DER.
        var signature = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signed + "." + Base64Url.EncodeToString(signature);
    }
}
