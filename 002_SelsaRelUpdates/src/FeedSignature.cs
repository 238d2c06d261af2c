/*
 * Builds the exact statement that a channel feed signature covers, and produces the detached JSON
 * signature document for a feed. Create hashes the feed bytes with Sha256Hex, places that hash
 * with the channel, packId and sequence into Statement's text, and signs the statement's UTF-8
 * bytes with the caller's key after FeedKeyRing.RequireP256 has checked it. It then writes a
 * compact JSON object that repeats those fields, adds the key id and algorithm, and carries the
 * base64url signature. A verifier has to rebuild the same statement from these fields and the feed
 * bytes, then check it against a FeedKeyRing.
 */
using System.Text;
using System.Text.Json;
using System.Globalization;

namespace SelsaRel.Updates
{
    /// Signing of a channel feed. The feed (releases.{channel}.json) advertises the
    /// packages to download and their content hashes; a detached signature file sits
    /// next to it.
    ///
    /// The signed statement binds what the manifest alone cannot:
    ///   SelsaRel feed signature v2
    ///   channel=<channel>
    ///   packId=<id>
    ///   seq=<monotonic integer>
    ///   sha256=<hex sha256 of the exact feed bytes>
    /// So a captured signed feed can't be replayed on a lower-seq channel (rollback) or
    /// presented for a different channel.
    /// Signatures are ES256 (ECDSA P-256+SHA-256, raw r||s); the keys are PEM.
    ///
    /// Key ids name their environment — “feed-dev-*” keys can be excluded from the
    /// default key ring, so a release binary need not trust development keys.
    public static class FeedSignature
    {
        /// <summary>
        /// Written as the "v" field of every signature document, and it matches the "v2" in
        /// StatementHeader.
        /// </summary>
        public const int FormatVersion = 2;

        public const string Algorithm = "ES256";
        public const string FileSuffix = ".sig";

        public const string ProductionKeyId = "feed-prod-2026a";
        /// A spare production key.
        public const string SpareProductionKeyId = "feed-prod-2026b";
        /// <summary>
        /// The same prefix that FeedKeyRing.IsDevelopmentKey tests.
        /// </summary>
        public const string DevelopmentKeyPrefix = "feed-dev-";

        public const string StatementHeader = "SelsaRel feed signature v2";

        /// <summary>
        /// For example, channel "stable", packId "App", seq 7 and hash h give five
        /// newline-terminated lines: the header, "channel=stable", "packId=App", "seq=7" and
        /// "sha256=h". Values are inserted verbatim with no escaping.
        /// </summary>
        public static string Statement(string channel, string packId, long sequence, string sha256) =>
            // exact bytes per the statement above ending in its newline — the signer
            // and every verifier must build these bytes the same way: culture-invariant.
            StatementHeader + "\n"
            + "channel=" + channel + "\n"
            + "packId=" + packId + "\n"
            + "seq=" + sequence.ToString(CultureInfo.InvariantCulture) + "\n"
            + "sha256=" + sha256 + "\n";

        /// <summary>
        /// Gives 64 lowercase hex characters, and the same string goes into both the statement and
        /// the JSON "sha256" field.
        /// </summary>
        public static string Sha256Hex(ReadOnlySpan<byte> feed) =>
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(feed));

        /// The detached signature document for a feed.
        public static string Create(
            ReadOnlySpan<byte> feed,
            string keyId,
            System.Security.Cryptography.ECDsa privateKey,
            string channel,
            long sequence,
            string packId = "Bayberry.SelsaRel")
        {
            // All arguments are checked before hashing or signing, so nothing is signed for bad
            // input. A sequence of zero is accepted, and only negative values throw.
            ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
            ArgumentNullException.ThrowIfNull(privateKey);
            ArgumentException.ThrowIfNullOrWhiteSpace(channel);
            ArgumentException.ThrowIfNullOrWhiteSpace(packId);
            ArgumentOutOfRangeException.ThrowIfNegative(sequence);
            FeedKeyRing.RequireP256(privateKey, keyId);

            var hash = Sha256Hex(feed);
            var statement = Encoding.UTF8.GetBytes(Statement(channel, packId, sequence, hash));
            // The P1363 format gives a fixed 64-byte r||s for P-256, which is the only length
            // FeedKeyRing.Verify accepts.
            var sig = privateKey.SignData(statement,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            using var stream = new MemoryStream();
            // The writer is disposed, which flushes it, at the end of this inner block and before
            // stream.ToArray reads the buffer. Without that, the buffered JSON could be missing.
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteNumber("v", FormatVersion);
                w.WriteString("kid", keyId);
                w.WriteString("alg", Algorithm);
                w.WriteString("channel", channel);
                w.WriteString("packId", packId);
                w.WriteNumber("seq", sequence);
                w.WriteString("sha256", hash);
                // The 64 signature bytes become 86 unpadded base64url characters.
                w.WriteString("sig", System.Buffers.Text.Base64Url.EncodeToString(sig));
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// "releases.stable.json" and "Releases.Beta.JSON" match. "releases.json" doesn't, because
        /// the length check requires at least one character between the prefix and the suffix (13
        /// is not greater than 14).
        /// </summary>
        public static bool IsFeedFileName(string fileName) =>
            fileName.StartsWith("releases.", StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && fileName.Length > "releases.".Length + ".json".Length;
    }

    internal sealed record FeedSignatureCheck(string KeyId, long Sequence);
}
