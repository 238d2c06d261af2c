/*
 * Keeps trusted feed public keys, by key id, as SubjectPublicKeyInfo bytes, built either from
 * embedded PEM resources or from supplied PEM strings. Every key passes through ReadPublicKey,
 * which parses the PEM and rejects anything that isn't P-256 before it is stored, so Verify only
 * imports keys that passed this check. Verify creates a fresh ECDsa from the stored bytes on each
 * call and checks a 64-byte r||s signature over SHA-256. RequireP256 is also used by
 * FeedSignature.Create on the signing key.
 */
namespace SelsaRel.Updates
{
    /// The trusted feed keys — PEM-encoded ECDSA P-256 public keys resolved by
    /// keyId; the default ring is built from the embedded resources under Keys/.
    /// P-256 is enforced for every source — the feed signature is ES256 only, and
    /// ECDsa.ImportFromPem would otherwise accept a key on another curve.
    internal sealed class FeedKeyRing
    {
        internal const string ResourcePrefix = "SelsaRel.Updates.Keys.";
        internal const string ResourceSuffix = ".public.pem";

        /// <summary>
        /// Key ids are compared ordinally, so case matters. Values are encoded bytes rather than
        /// ECDsa objects, so the ring holds no disposable key.
        /// </summary>
        private readonly Dictionary<string, byte[]> _keys;

        private FeedKeyRing(Dictionary<string, byte[]> keys) => _keys = keys;

        public IReadOnlyCollection<string> KeyIds => _keys.Keys;

        /// Every embedded key, with development keys (feed-dev-*) optionally excluded.
        public static FeedKeyRing CreateDefault(bool includeDevelopmentKeys)
        {
            var assembly = typeof(FeedKeyRing).Assembly;
            var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // For example, the resource "SelsaRel.Updates.Keys.feed-dev-a.public.pem" yields
                // the key id "feed-dev-a", which is skipped when includeDevelopmentKeys is false.
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                    || !name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                    continue;
                var keyId = name[ResourcePrefix.Length..^ResourceSuffix.Length];
                if (IsDevelopmentKey(keyId) && !includeDevelopmentKeys) continue;
                // The name comes from the assembly's own resource list, so a stream exists for it.
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var reader = new StreamReader(stream);
                // A malformed embedded key throws InvalidDataException and aborts building the
                // whole ring rather than being skipped.
                keys[keyId] = ReadPublicKey(reader.ReadToEnd(), keyId);
            }
            return new FeedKeyRing(keys);
        }

        /// Test seam: trust exactly the given PEM-keyed keys.
        public static FeedKeyRing FromPem(params (string KeyId, string Pem)[] keys)
        {
            var dict = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // A repeated key id overwrites the earlier one. With no arguments the ring is empty,
            // and Verify always returns false.
            foreach (var (keyId, pem) in keys) dict[keyId] = ReadPublicKey(pem, keyId);
            return new FeedKeyRing(dict);
        }

        public static bool IsDevelopmentKey(string keyId) => keyId.StartsWith("feed-dev-", StringComparison.Ordinal);

        public bool Contains(string keyId) => _keys.ContainsKey(keyId);

        /// False for an unknown keyId, a signature of the wrong length, or a signature that doesn't verify.
        public bool Verify(string keyId, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
        {
            // P-256 in P1363 form is two 32-byte values, so DER-encoded or truncated signatures
            // are rejected before any key work.
            if (!_keys.TryGetValue(keyId, out var keyInfo) || signature.Length != 64)
                return false;
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(keyInfo, out _);
            return key.VerifyData(data, signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }

        internal static byte[] ReadPublicKey(string pem, string keyId)
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            // Only parse failures are converted into InvalidDataException naming the key id; any
            // other exception propagates unchanged.
            try { ecdsa.ImportFromPem(pem); }
            catch (Exception e) when (e is ArgumentException or System.Security.Cryptography.CryptographicException)
            { throw new InvalidDataException($"The feed key \"{keyId}\" isn't a PEM EC key: {e.Message}", e); }
            RequireP256(ecdsa, keyId);
            // Exporting SubjectPublicKeyInfo keeps only the public part, even when the PEM held a
            // private key.
            return ecdsa.ExportSubjectPublicKeyInfo();
        }

        internal static void RequireP256(System.Security.Cryptography.ECDsa ecdsa, string keyId)
        {
            // ExportParameters(false) exports only public parameters, so it works for both private
            // and public keys. The curve is accepted by its OID value or by either friendly name,
            // and the key size is checked too.
            var curve = ecdsa.ExportParameters(false).Curve;
            var p256 = curve.Oid?.Value == "1.2.840.10045.3.1.7"
                || curve.Oid?.FriendlyName is "nistP256" or "ECDSA_P256";
            if (!p256 || ecdsa.KeySize != 256)
                throw new InvalidDataException(
                    $"The feed key \"{keyId}\" isn't a P-256 key (the feed signature is {FeedSignature.Algorithm}).");
        }
    }
}
