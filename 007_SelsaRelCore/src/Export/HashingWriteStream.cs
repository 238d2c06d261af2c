/*
 * Wraps a writable stream so every write passes through one checkpoint. That checkpoint counts the
 * bytes, feeds them to an optional incremental SHA-256, and checks that each write starts exactly
 * where the last hashed write ended. The count of hashed bytes, _hashed, doubles as that expected
 * position. A pre-filled seekable target, a moved position, SetLength, or a write after finishing
 * clears _contiguous; later bytes are still written but no longer hashed. Finish settles the
 * digest once, whether reached from GetSha256 or Dispose, and checks the inner length against
 * _hashed. Reads, seeks and flushes pass straight through.
 */
using System.Security.Cryptography;

namespace SelsaRel.Core.Export;

/// <summary>
/// A write-tracking stream: counts every byte, reports whether the stream is contiguous (bytes
/// written strictly in order, never rewound), and can compute a SHA-256 of what was written — with
/// no second read pass. If the stream is not contiguous, the digest is not returned.
/// </summary>
public sealed class HashingWriteStream : Stream
{
    private readonly Stream _inner;
    private readonly bool _leaveOpen;
    /// <summary>
    /// Null when hashing was not requested, or after Finish has taken the digest; contiguity is
    /// still tracked without it.
    /// </summary>
    private IncrementalHash? _sha256;
    private byte[]? _digest;
    /// <summary>
    /// Bytes appended to the hash (or that would have been, when hashing is off), used as the
    /// position the next write must start at.
    /// </summary>
    private long _hashed;
    private long _bytesWritten;
    /// <summary>
    /// Only ever set to false, so once broken it stays broken.
    /// </summary>
    private bool _contiguous = true;
    private bool _finished;
    private bool _disposed;

    public HashingWriteStream(Stream inner, bool sha256, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(inner);
        if (!inner.CanWrite) throw new ArgumentException("The stream must be writable.", nameof(inner));

        _inner = inner;
        _leaveOpen = leaveOpen;

        if (sha256)
            _sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        /* A seekable stream that already holds data is not contiguous: the hash would cover only
         * the bytes written through this stream, not the whole content. */
        if (inner.CanSeek && inner.Length > 0)
            _contiguous = false;
    }

    /// <summary>Bytes written through this stream (not the inner stream's length).</summary>
    public long BytesWritten => _bytesWritten;

    /// <summary>True while every write has landed at the position it was supposed to; false once a
    /// seek or truncation has moved the stream (and a second write pass would corrupt the hash).</summary>
    public bool IsContiguous => _contiguous;

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => !_disposed;
    public override long Length => _inner.Length;
    public override long Position
    {
        get => _inner.Position;
        set => _inner.Position = value;
    }

    /// <summary>
    /// The SHA-256 of everything written, or null if the stream was not contiguous or any of the
    /// written bytes were overwritten afterwards.
    /// </summary>
    public byte[]? GetSha256()
    {
        // Finish runs only once, so repeated calls return the same digest unless a write in
        // between has cleared _contiguous.
        Finish();
        return _contiguous ? _digest : null;
    }

    private void Finish()
    {
        if (_finished) return;
        _finished = true;

        if (_sha256 is not null)
        {
            // The hash object is released here, so the digest can only be taken once.
            _digest = _sha256.GetHashAndReset();
            _sha256.Dispose();
            _sha256 = null;
        }

        /* Final length check: a contiguous stream's length must equal what was hashed. If the inner
         * stream grew or shrank without going through our Write methods, the two disagree and the
         * digest is wrong. */
        try
        {
            if (_contiguous && _inner.CanSeek && _inner.Length != _hashed)
                _contiguous = false;
        }
        catch (ObjectDisposedException) { /* inner already disposed — keep whatever we have */ }
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Example: after 10 hashed bytes a seekable inner stream should be at 10; if it was sought
        // to 0, Position 0 differs from _hashed 10 and hashing stops. A non-seekable stream cannot
        // be checked, so for it only a write after Finish breaks contiguity.
        if (_contiguous && (_finished || (_inner.CanSeek && _inner.Position != _hashed)))
            _contiguous = false;                 /* out of order — stop hashing, keep writing */

        if (_contiguous)
        {
            _sha256?.AppendData(buffer);
            _hashed += buffer.Length;
        }

        _inner.Write(buffer);
        // Counted after the inner write returns, and counted even when the bytes were not hashed.
        _bytesWritten += buffer.Length;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        // All synchronous writes end in the span overload, so tracking lives in one place.
        Write(buffer.AsSpan(offset, count));
    }

    public override void WriteByte(byte value)
    {
        // A one-byte span over the parameter gives single bytes the same tracking as any other
        // write.
        Write(new ReadOnlySpan<byte>(in value));
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,
                                               CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        // Same check as the synchronous Write, made before the await so it sees the position this
        // write starts from.
        if (_contiguous && (_finished || (_inner.CanSeek && _inner.Position != _hashed)))
            _contiguous = false;

        if (_contiguous)
        {
            _sha256?.AppendData(buffer.Span);
            _hashed += buffer.Length;
        }

        await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        _bytesWritten += buffer.Length;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        ValidateBufferArguments(buffer, offset, count);
        return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    /* ---- Pass-through reads and seeks. A seek that moves the position is caught by the next write. ---- */

    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => _inner.Read(buffer);

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => _inner.ReadAsync(buffer, cancellationToken);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => _inner.ReadAsync(buffer, offset, count, cancellationToken);

    public override int ReadByte() => _inner.ReadByte();

    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

    /// <summary>
    /// Example: with 10 bytes hashed, SetLength(10) keeps the digest valid, while SetLength(5) or
    /// SetLength(12) clears it.
    /// </summary>
    public override void SetLength(long value)
    {
        /* Truncating below (or extending above) the bytes we have hashed invalidates the digest. */
        if (value != _hashed) _contiguous = false;
        _inner.SetLength(value);
    }

    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            Finish();                                   /* settle the digest before anything moves */
            _disposed = true;
            // With leaveOpen the caller keeps the inner stream; GetSha256 still works after
            // disposal because the digest was settled above.
            if (!_leaveOpen) _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
