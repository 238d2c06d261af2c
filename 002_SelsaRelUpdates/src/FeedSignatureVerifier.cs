/*
 * Declares the outcomes the update layer uses when judging downloads and feeds: a three-way
 * package verdict with a log line, the interface that produces it, the reasons a feed signature
 * can be refused, and the exceptions that carry them. The verdict keeps a file that disagrees with
 * the signed bulletin apart from one that could not be examined, and the engine refuses both.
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

    /// <summary>A <c>bulletin-version</c> other than 1.</summary>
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
