/*
 * Moves one JSON message per frame over a stream and prefixes each UTF-8 payload with its length
 * as a 4-byte little-endian integer. Write serializes and sends a frame. Read pulls one frame
 * through ReadPayload and deserializes it, and it returns null only when the peer closed cleanly
 * between frames. A truncated frame, an out-of-range length, an empty message or bad JSON all
 * surface as IOException subclasses, and ProtocolException marks faults in the content.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace SelsaRel.Workers.Protocol;

/// <summary><c>[4-byte little-endian length][UTF-8 JSON]</c>, one object per frame, both directions.</summary>
internal static class Framing
{
    /// <remarks>The largest frame either side accepts — the reader refuses anything bigger before
    /// allocating, so a corrupt length cannot exhaust memory.</remarks>
    public const int MaxPayloadBytes = 256 * 1024 * 1024;

    public static void Write<T>(Stream stream, T message, JsonTypeInfo<T> typeInfo)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, typeInfo);
        if (payload.Length > MaxPayloadBytes)
            throw new InvalidOperationException(
                $"A worker message of {payload.Length:N0} bytes is too large to send.");
        // Header and payload share one array so the stream gets the whole frame in a single Write,
        // and Flush pushes it out before returning. For example, a 10-byte payload becomes a
        // 14-byte frame whose first four bytes encode 10.
        var frame = GC.AllocateUninitializedArray<byte>(4 + payload.Length);
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame.AsSpan(4));
        stream.Write(frame);
        stream.Flush();
    }

    /// <summary>One frame's raw payload; null on a clean close before any header byte.</summary>
    /// <exception cref="EndOfStreamException">The stream stopped inside a frame.</exception>
    /// <exception cref="ProtocolException">The length prefix is implausible.</exception>
    public static byte[]? ReadPayload(Stream stream)
    {
        Span<byte> header = stackalloc byte[4];
        // ReadAtLeast returns fewer than 4 bytes only at end of stream: 0 means the peer closed
        // between frames, and 1 to 3 means it closed mid-header.
        var got = stream.ReadAtLeast(header, 4, throwOnEndOfStream: false);
        if (got == 0) return null;
        if (got < 4) throw new EndOfStreamException("The worker channel ended inside a frame header.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero is refused along with negatives, and the four raw header bytes travel in the
        // exception.
        if (length is <= 0 or > MaxPayloadBytes)
            throw new ProtocolException($"The worker channel is corrupt (frame length {length}).",
                header.ToArray());
        var payload = GC.AllocateUninitializedArray<byte>(length);
        // A short count means the stream ended before the announced length arrived.
        if (stream.ReadAtLeast(payload, length, throwOnEndOfStream: false) < length)
            throw new EndOfStreamException("The worker channel ended inside a frame.");
        return payload;
    }

    /// <summary>One message; null on a clean close. An empty or malformed payload is a protocol
    /// error.</summary>
    public static T? Read<T>(Stream stream, JsonTypeInfo<T> typeInfo) where T : class
    {
        var payload = ReadPayload(stream);
        if (payload is null) return null;
        try
        {
            // A payload of JSON null deserializes to null and is reported as an empty message. A
            // JsonException is rewrapped, so callers only see IOException-based errors.
            return JsonSerializer.Deserialize(payload, typeInfo)
                ?? throw new ProtocolException("The worker channel sent an empty message.", null);
        }
        catch (JsonException e)
        {
            throw new ProtocolException(
                $"The worker channel sent a malformed message: {e.Message}", null, e);
        }
    }
}

/// <summary>
/// Deriving from IOException lets a handler for stream failures also catch protocol faults.
/// Received is null for JSON faults, since only the length check supplies bytes.
/// </summary>
internal sealed class ProtocolException(string message, byte[]? received, Exception? inner = null)
    : IOException(message, inner)
{
    /// <summary>The bytes received on the wire, when available.</summary>
    public byte[]? Received { get; } = received;
}
