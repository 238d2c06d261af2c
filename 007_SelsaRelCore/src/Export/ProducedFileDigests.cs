/*
 * Records a length and, optionally, a 32-byte SHA-256 digest per ordinal, keeping all digests in
 * one flat byte array. Lengths stay at -1 until Set is called, and digests exist only when the
 * instance was built with hashing on.
 */
using System.Security.Cryptography;

namespace SelsaRel.Core.Export;

using System;

/// <summary>
/// The length and SHA-256 of each produced file, keyed by its position in the plan's volume order,
/// recorded once at generation time. OCR text and the production index then reuse the bytes already
/// written (ADR-0064) instead of re-reading the same files from disk - the double disk-read.
/// The file is read once, by the stream that writes it; the digest walks the buffer in
/// memory, which is far cheaper than the extra pass over the disk it removes (ADR-0070).
/// <para>
/// Each ordinal is written exactly once, by the calling stage, and is never relocated, so two
/// concurrent exports required by the engine lock (ADR-0061) hash and write only the files they
/// produce and can share no digest entry. <see cref="Set"/> still owns its fixed SHA-256-sized slot.
/// </para>
/// </summary>
internal sealed class ProducedFileDigests
{
    private const int Sha256Length = 32;

    private readonly long[] _lengths;
    private readonly byte[]? _sha256;
    private readonly bool[]? _hashed;

    public ProducedFileDigests(int count, bool hashing)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        _lengths = new long[count];
        // -1 is "not recorded", so a zero-length file is still a recorded one.
        Array.Fill(_lengths, -1);
        if (hashing)
        {
            // Slot i occupies bytes i*32 to i*32+31, so ordinal 3 uses bytes 96 to 127; checked
            // throws OverflowException when count*32 exceeds int range.
            _sha256 = new byte[checked(count * Sha256Length)];
            _hashed = new bool[count];
        }
    }

    public int Count => _lengths.Length;

    public bool Hashing => _sha256 is not null;

    /// <summary>
    /// The length is stored even when hashing is off. It is written before the digest size is
    /// checked, so a wrong-sized digest leaves the length recorded but the slot unhashed.
    /// </summary>
    public void Set(int ordinal, long length, ReadOnlySpan<byte> sha256)
    {
        _lengths[ordinal] = length;
        if (_sha256 is null)
            return;
        if (sha256.Length != Sha256Length)
            throw new ArgumentException("A SHA-256 digest has 32 bytes.", nameof(sha256));
        sha256.CopyTo(_sha256.AsSpan(ordinal * Sha256Length, Sha256Length));
        _hashed![ordinal] = true;
    }

    public long LengthAt(int ordinal) => _lengths[ordinal];

    /// <summary>
    /// An empty span means no digest: either hashing is off or Set was never called for this
    /// ordinal.
    /// </summary>
    public ReadOnlySpan<byte> Sha256At(int ordinal) =>
        _sha256 is not null && _hashed![ordinal]
            ? _sha256.AsSpan(ordinal * Sha256Length, Sha256Length)
            : default;
}
