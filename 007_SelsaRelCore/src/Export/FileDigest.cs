/*
 * Computes a SHA-256 digest by streaming a file through a pooled one-megabyte buffer, checking for
 * cancellation after every read, and returns the digest with the count of bytes actually read.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace SelsaRel.Core.Export;

/// <summary>Streaming SHA-256 of a file, cancellable mid-file and reporting bytes as it goes.</summary>
internal static class FileDigest
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Hashes a file from its start. <paramref name="bytesRead"/> is called with each chunk's
    /// length, so a UI can show how far through the file it is.
    /// </summary>
    public static (byte[] Sha256, long Length) Sha256OfFile(
        string path, CancellationToken cancellationToken, Action<int>? bytesRead = null)
    {
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            // Sharing read, write and delete lets a file held open elsewhere still be hashed; a
            // buffer size of 0 turns off the stream's own buffering because reads already fill the
            // large rented array.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 0, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            int n;
            while ((n = stream.Read(buffer, 0, BufferSize)) > 0)
            {
                // Checked after each read, so cancellation takes effect within one chunk and no
                // partial digest is returned.
                cancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, n);
                total += n;
                bytesRead?.Invoke(n);
            }
            return (hash.GetHashAndReset(), total);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
