/*
 * The public keys a licence token may be signed with, by key id, as SubjectPublicKeyInfo bytes.
 * Verify checks an ES256 signature (ECDSA P-256 over SHA-256, 64-byte r||s) with a fresh ECDsa
 * built from the stored bytes.
 */
using System.Security.Cryptography;

namespace SelsaRel.Licensing;

/// <summary>The trusted licence-service keys, by key id (compared ordinally).</summary>
internal sealed class LicenceKeyRing
{
    private readonly Dictionary<string, byte[]> _keys;

    private LicenceKeyRing(Dictionary<string, byte[]> keys) => _keys = keys;

    /// <summary>
    /// The keys this build trusts. The licence service's public keys don't ship with this source,
    /// so the ring is empty and every token reads as signed by an unknown key.
    /// </summary>
    public static LicenceKeyRing Default { get; } = new(new Dictionary<string, byte[]>(StringComparer.Ordinal));

    public bool Contains(string keyId) => _keys.ContainsKey(keyId);

    /// <summary>False for an unknown key id, a signature of the wrong length, or one that doesn't verify.</summary>
    public bool Verify(string keyId, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (!_keys.TryGetValue(keyId, out var keyInfo) || signature.Length != 64)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(keyInfo, out _);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
