/*
 * Tests feed signature checking against a TestFeed served on loopback. A correctly signed feed
 * passes through the Velopack engine, which offers only a package of its own major and channel.
 * Each way a feed can fail is produced by changing one input, and must surface as a
 * FeedSignatureException whose Reason names that failure.
 */
using System.Security.Cryptography;
using SelsaRel.Updates;

namespace SelsaRel.Tests.Updates;

public class FeedSignatureTests
{
    [Fact]
    public async Task A_signed_feed_of_this_major_offers_the_newer_version_and_nothing_of_another_major_or_channel()
    {
        await using var feed = await TestFeed.StartAsync();
        // The packages are 4.4.0 on the engine's channel, 5.0.0 on another channel, 5.1.0 on the
        // engine's channel but a newer major, and 4.9.0 on an arm64 channel. The engine is for
        // major 4, so only 4.4.0 is offered and 5.1.0 comes back as IgnoredVersion.
        feed.Publish(5, [feed.Package("4.4.0"), feed.Package("5.0.0", "win-x64-v5"), feed.Package("5.1.0"), feed.Package("4.9.0", "win-arm64-v4")]);
        using var engine = feed.CreateEngine(new PackageVerdictCache(new ValidPackages()));

        var result = await engine.CheckAsync(0, CancellationToken.None);

        Assert.Equal("4.4.0", result.Offer?.Version);
        Assert.Equal("5.1.0", result.IgnoredVersion);
        // FeedSequence echoes the sequence number 5 that was signed into the feed.
        Assert.Equal(5, result.FeedSequence);
    }

    [Theory]
    [InlineData(nameof(FeedSignatureFailure.Mismatch))]
    [InlineData(nameof(FeedSignatureFailure.Missing))]
    [InlineData(nameof(FeedSignatureFailure.WrongChannel))]
    [InlineData(nameof(FeedSignatureFailure.UnknownKey))]
    [InlineData(nameof(FeedSignatureFailure.DevelopmentKeyRefused))]
    [InlineData(nameof(FeedSignatureFailure.Replayed))]
    public async Task A_feed_is_refused_with_its_failure(string failure)
    {
        var expected = Enum.Parse<FeedSignatureFailure>(failure);
        await using var feed = await TestFeed.StartAsync();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // WrongChannel signs for a different channel name; UnknownKey signs with a key id and key
        // that the test ring doesn't hold.
        var signed = feed.Publish(7, [feed.Package("4.4.0")],
            channel: expected == FeedSignatureFailure.WrongChannel ? "win-x64-v3" : TestFeed.Channel,
            keyId: expected == FeedSignatureFailure.UnknownKey ? "feed-dev-stranger" : TestFeed.KeyId,
            key: expected == FeedSignatureFailure.UnknownKey ? stranger : null);
        var path = Path.Combine(feed.FeedFolder, TestFeed.FeedName);
        // Appending one space after signing changes the feed bytes, so the stored signature no
        // longer matches them.
        if (expected == FeedSignatureFailure.Mismatch) File.WriteAllBytes(path, [.. signed, (byte)' ']);
        if (expected == FeedSignatureFailure.Missing) File.Delete(path + FeedSignature.FileSuffix);
        // A release build's own verifier: its ring holds no development key, and it refuses one.
        var verifier = expected == FeedSignatureFailure.DevelopmentKeyRefused
            ? FeedSignatureVerifier.CreateDefault(isDebugBuild: false, TestFeed.Channel)
            : feed.Verifier;
        using var downloader = new UpdateDownloader("4.3.1", verifier);
        // The feed is signed at sequence 7, so passing 8 here makes it count as replayed.
        downloader.BeginFeedCheck(expected == FeedSignatureFailure.Replayed ? 8 : 7);

        var refused = await Assert.ThrowsAsync<FeedSignatureException>(() => downloader.DownloadBytes(feed.Address + TestFeed.FeedName));

        Assert.Equal(expected, refused.Reason);
    }
}

/// <summary>Finds every package sound: the Authenticode check can't run off Windows.</summary>
internal sealed class ValidPackages : IPackageSignatureCheck
{
    /// <summary>
    /// Returns Valid with the detail "test" for any path.
    /// </summary>
    public PackageCheckResult Check(string packagePath) => new(PackageVerdict.Valid, "test");
}
