/*
 * Declares the outcomes the update layer uses when judging downloads and feeds: a three-way
 * package verdict with a log line, the interface that produces it, the reasons a feed signature
 * can be refused, and the exceptions that carry them. The verdict keeps a file that disagrees with
 * the signed bulletin apart from one that could not be examined, and the engine refuses both.
 * FeedSignatureVerifier, last, judges a feed against its detached signature.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SelsaRel.Updates;

/// <summary>How a release package turned out when compared with the feed.</summary>
internal enum PackageVerdict
{
    /// <summary>Its digest and size match the signed bulletin's entry.</summary>
    Valid,

    /// <summary>Readable, but different from what the bulletin signed for it.</summary>
    Invalid,

    /// <summary>
    /// No conclusion could be drawn: the file, or the digest that backs it,
    /// could not be read. This is how we say "we could not examine the downloaded
    /// file thoroughly", not "wrong".
    /// </summary>
    CouldNotCheck
}

/// <summary>The verdict with a line for the log.</summary>
/// <param name="Verdict">What the comparison found.</param>
/// <param name="Detail">Human-readable reason for <paramref name="Verdict"/>.</param>
internal sealed record PackageCheckResult(PackageVerdict Verdict, string Detail);

/// <summary>Checks a downloaded package against the feed.</summary>
internal interface IPackageSignatureCheck
{
    /// <summary>
    /// Reports the outcome as a verdict with detail instead of throwing, leaving the refusal to the
    /// caller.
    /// </summary>
    PackageCheckResult Check(string packagePath);
}

/// <summary>Why a feed signature was refused.</summary>
internal enum FeedSignatureFailure
{
    /// <summary>No signature file was served for the bulletin.</summary>
    Missing,

    /// <summary>The signature file (or the bulletin's embedded JSON) doesn't parse.</summary>
    Malformed,

    /// <summary>A format version (<c>v</c>) other than <see cref="FeedSignature.FormatVersion"/>.</summary>
    UnsupportedFormat,

    /// <summary>A hash or signature algorithm this build doesn't implement.</summary>
    UnsupportedAlgorithm,

    /// <summary>The signing key id isn't one this build trusts on the channel.</summary>
    UnknownKey,

    /// <summary>The development key arrived on a release-channel build.</summary>
    DevelopmentKeyRefused,

    /// <summary>The ECDSA signature didn't verify.</summary>
    Mismatch,

    /// <summary>Signed for another channel than this app follows.</summary>
    WrongChannel,

    /// <summary>Signed for another package than this app.</summary>
    WrongPackage,

    /// <summary>The feed changed during the check, between serving listing and package and signature.</summary>
    FeedChanged,

    /// <summary>Validly signed, but an older feed than the newest one accepted on this machine.</summary>
    Replayed
}

/// <summary>A feed signature this build can't verify, with the reason for the log.</summary>
internal sealed class UnsupportedFeedSignatureException : Exception
{
    /// <summary>
    /// Carries only a message and an optional underlying exception; unlike FeedSignatureException
    /// it has no FeedSignatureFailure reason.
    /// </summary>
    public UnsupportedFeedSignatureException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>The signature file is missing, unreadable, the wrong version, or made with an unknown key.</summary>
/// <param name="reason">Why the signature cannot be accepted.</param>
/// <param name="message">Human-readable detail for the log.</param>
/// <param name="inner">The underlying parse or I/O exception, when there is one.</param>
internal sealed class FeedSignatureException(FeedSignatureFailure reason, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Lets callers branch on the failure kind, such as Replayed or FeedChanged, without reading
    /// the message.
    /// </summary>
    public FeedSignatureFailure Reason { get; } = reason;
}

/// <summary>
/// Judges a channel feed by its detached signature (see <see cref="FeedSignature"/>): the signed
/// statement is rebuilt from the signature document and the feed's own bytes and checked against a
/// trusted key, then the channel, the package and the sequence floor are checked. Every refusal is a
/// <see cref="FeedSignatureException"/> carrying its <see cref="FeedSignatureFailure"/>.
/// </summary>
/// <param name="keys">The keys this build trusts.</param>
/// <param name="channel">The channel this app follows.</param>
/// <param name="allowDevelopmentKeys">
/// True only for a debug build: otherwise a <c>feed-dev-*</c> key is refused whatever the ring holds.
/// </param>
internal sealed class FeedSignatureVerifier(FeedKeyRing keys, string channel, bool allowDevelopmentKeys)
{
    /// <summary>
    /// The embedded keys; a release build leaves the development keys out of its ring and refuses
    /// them.
    /// </summary>
    public static FeedSignatureVerifier CreateDefault(bool isDebugBuild, string channel) =>
        new(FeedKeyRing.CreateDefault(includeDevelopmentKeys: isDebugBuild), channel, isDebugBuild);

    /// <summary>
    /// The key and sequence of a feed whose signature holds; throws otherwise.
    /// </summary>
    /// <param name="feed">The feed's bytes exactly as served.</param>
    /// <param name="signature">The signature document, or null when none was served.</param>
    /// <param name="fileName">The feed's file name, for the messages.</param>
    /// <param name="minimumSequence">The newest sequence already accepted; an older feed is a replay.</param>
    public FeedSignatureCheck Verify(byte[] feed, byte[]? signature, string fileName, long minimumSequence)
    {
        if (signature is null)
            throw new FeedSignatureException(FeedSignatureFailure.Missing, $"{fileName} came without its signature.");
        int version;
        string keyId, algorithm, signedChannel, packId;
        long sequence;
        byte[] sig;
        try
        {
            using var document = JsonDocument.Parse(signature);
            var root = document.RootElement;
            version = root.GetProperty("v").GetInt32();
            keyId = Text(root, "kid");
            algorithm = Text(root, "alg");
            signedChannel = Text(root, "channel");
            packId = Text(root, "packId");
            sequence = root.GetProperty("seq").GetInt64();
            sig = System.Buffers.Text.Base64Url.DecodeFromChars(Text(root, "sig"));
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new FeedSignatureException(FeedSignatureFailure.Malformed, $"The signature of {fileName} can't be read: {e.Message}", e);
        }

        if (version != FeedSignature.FormatVersion)
            throw new FeedSignatureException(FeedSignatureFailure.UnsupportedFormat, $"The signature of {fileName} is format {version}, not {FeedSignature.FormatVersion}.");
        if (algorithm != FeedSignature.Algorithm)
            throw new FeedSignatureException(FeedSignatureFailure.UnsupportedAlgorithm, $"The signature of {fileName} uses {algorithm}, not {FeedSignature.Algorithm}.");
        if (FeedKeyRing.IsDevelopmentKey(keyId) && !allowDevelopmentKeys)
            throw new FeedSignatureException(FeedSignatureFailure.DevelopmentKeyRefused, $"{fileName} is signed with the development key \"{keyId}\", which a release build doesn't trust.");
        if (!keys.Contains(keyId))
            throw new FeedSignatureException(FeedSignatureFailure.UnknownKey, $"{fileName} is signed with \"{keyId}\", a key this build doesn't trust.");

        // The hash comes from the bytes served, not from the document, so a changed feed fails here.
        var statement = FeedSignature.Statement(signedChannel, packId, sequence, FeedSignature.Sha256Hex(feed));
        if (!keys.Verify(keyId, System.Text.Encoding.UTF8.GetBytes(statement), sig))
            throw new FeedSignatureException(FeedSignatureFailure.Mismatch, $"The signature of {fileName} doesn't match the feed.");
        if (!string.Equals(signedChannel, channel, StringComparison.Ordinal))
            throw new FeedSignatureException(FeedSignatureFailure.WrongChannel, $"{fileName} is signed for the channel {signedChannel}, not {channel}.");
        if (!string.Equals(packId, UpdateSettings.AppId, StringComparison.Ordinal))
            throw new FeedSignatureException(FeedSignatureFailure.WrongPackage, $"{fileName} is signed for {packId}, not {UpdateSettings.AppId}.");
        if (sequence < minimumSequence)
            throw new FeedSignatureException(FeedSignatureFailure.Replayed, $"{fileName} is signed with sequence {sequence}, older than the {minimumSequence} already accepted.");
        return new FeedSignatureCheck(keyId, sequence);
    }

    private static string Text(JsonElement root, string name) =>
        root.GetProperty(name).GetString() ?? throw new JsonException($"\"{name}\" is null.");
}
