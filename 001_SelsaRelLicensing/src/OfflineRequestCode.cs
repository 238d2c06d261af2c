/*
 * Turns an offline request into a single-line text code and back. Create writes the request as a
 * compact JSON object with short property names, Base64url-encodes it and puts the prefix in
 * front. TryDecode reverses each step and checks every field, and it returns false rather than
 * throwing for bad input. Whitespace, length, prefix, encoding, UTF-8, JSON shape and each field's
 * format are checked in that order.
 */
namespace SelsaRel.Licensing;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Text.Unicode;

internal static class OfflineRequestCode
{
    public const string Prefix = "UNZRQ2-";
    public const int MaxLength = 4096;
    /// <summary>
    /// This upper bound keeps FromUnixTimeSeconds from ever receiving a value it would reject.
    /// </summary>
    private const long MaxSeconds = 253_402_300_799; // 9999-12-31T23:59:59Z

    public static string Create( OfflineRequest request )
    {
        using var body = new MemoryStream();
        using var jw = new Utf8JsonWriter( body );
        jw.WriteStartObject();
        jw.WriteString( "kh", request.KeyHash );
        jw.WriteString( "key4", request.KeyLast4 );
        jw.WriteString( "mid", request.MachineId );
        jw.WriteString( "mname", request.MachineName );
        jw.WriteString( "app", request.AppVersion );
        // The request says whole seconds, so it reads back as request.CreatedAt itself.
        jw.WriteNumber( "ts", request.CreatedAt.ToUnixTimeSeconds() );
        jw.WriteEndObject();
        // The writer buffers its output, so Flush must run before ToArray or the stream would hold
        // only part of the JSON.
        jw.Flush();

        // The payload is the UTF-8 JSON bytes themselves, which TryDecode recovers through
        // LicenceEncoding.
        return Prefix + LicenceEncoding.Base64UrlEncode( body.ToArray() );
    }

    public static bool TryDecode( string? code, out OfflineRequest? request )
    {
        request = null;
        if( string.IsNullOrWhiteSpace( code ) )
            return false;

        // Whitespace cannot appear inside a request, so any wrapping is dropped before
        // the structural checks below.
        var collapsed = new StringBuilder( code.Length );
        foreach( var c in code )
            if( !char.IsWhiteSpace( c ) )
                collapsed.Append( c );

        var text = collapsed.ToString();
        // The limit is applied after whitespace is removed, so a code wrapped over many lines is
        // measured by its real characters only.
        if( text.Length > MaxLength )
            return false;

        if( !text.StartsWith( Prefix, StringComparison.Ordinal ) )
            return false;

        var payload = text[ Prefix.Length.. ];
        // Re-encoding the bytes and requiring the exact same text rejects any other spelling the
        // decoder would accept, so each request has exactly one valid code.
        if( !LicenceEncoding.TryBase64UrlDecode( payload.AsSpan(), out var rawBytes )
            || !string.Equals( LicenceEncoding.Base64UrlEncode( rawBytes ), payload, StringComparison.Ordinal ) )
            return false;

        // Bytes that are not valid UTF-8 are rejected here, before JSON parsing.
        if( !Utf8.IsValid( rawBytes ) )
            return false;

        try
        {
            // Parse errors surface as JsonException and are caught below, and a root that is an
            // array or a scalar is rejected.
            using var document = JsonDocument.Parse( rawBytes );
            if( document.RootElement.ValueKind != JsonValueKind.Object )
                return false;
            var root = document.RootElement;

            // All five fields must be present as JSON strings, so a number or null in their place
            // fails; extra properties are ignored.
            if( !TryString( root, "kh", out var keyHash ) || !TryString( root, "key4", out var key4 )
                || !TryString( root, "mid", out var machineId ) || !TryString( root, "mname", out var machineName )
                || !TryString( root, "app", out var appVersion ) )
                return false;

            // The machine name has no format check and may be any string, even an empty one.
            if( !IsKeyHash( keyHash ) || !IsKeyLast4( key4 ) || !IsMachineId( machineId ) )
                return false;
            // The app version must hold something besides whitespace and be at most 64 characters
            // long.
            if( string.IsNullOrWhiteSpace( appVersion ) || appVersion.Length > 64 )
                return false;

            if( !TryUnixSeconds( root, "ts", out var seconds ) )
                return false;

            request = new OfflineRequest(
                KeyHash: keyHash,
                KeyLast4: key4,
                MachineId: machineId,
                MachineName: machineName,
                AppVersion: appVersion,
                CreatedAt: DateTimeOffset.FromUnixTimeSeconds( seconds ) );

            return true;
        }
        catch( Exception ex ) when( ex is JsonException or InvalidOperationException )
        {
            return false;
        }
    }

    /// <summary>
    /// Requires 26 characters drawn from the upper-case letters and the digits 2 to 7, so lower
    /// case fails.
    /// </summary>
    private static bool IsKeyHash( string value ) => value.Length == 26 && value.All( c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".Contains( c, StringComparison.Ordinal ) );
    /// <summary>
    /// Requires four characters from the digits and the upper-case letters other than I, L, O and
    /// U.
    /// </summary>
    private static bool IsKeyLast4( string value ) => value.Length == 4 && value.All( c => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains( c, StringComparison.Ordinal ) );

    /// <summary>
    /// Requires M1- or M2- followed by 26 ASCII letters or digits, 29 characters in all.
    /// </summary>
    private static bool IsMachineId( string value )
        => value.Length == 29
            && ( value.StartsWith( "M1-", StringComparison.Ordinal ) || value.StartsWith( "M2-", StringComparison.Ordinal ) )
            && value.Skip( 3 ).All( char.IsAsciiLetterOrDigit );

    /// <summary>
    /// Accepts a whole number from 0 to MaxSeconds. A value written as 1700000000.0 fails
    /// TryGetInt64 but passes the double path as 1700000000, while 1.5 or -1 fail.
    /// </summary>
    private static bool TryUnixSeconds( JsonElement root, string name, out long seconds )
    {
        seconds = 0;
        if( !root.TryGetProperty( name, out var value ) || value.ValueKind != JsonValueKind.Number )
            return false;

        if( !value.TryGetInt64( out seconds ) )
        {
            if( !value.TryGetDouble( out var fraction ) || !double.IsFinite( fraction )
                || fraction != Math.Floor( fraction ) || fraction < 0 || fraction > MaxSeconds )
                return false;
            seconds = (long)fraction;
        }

        // This rechecks the range for values read directly as Int64, such as -5 or 300000000000.
        return seconds >= 0 && seconds <= MaxSeconds;
    }

    private static bool TryString( JsonElement root, string name, out string value )
    {
        value = string.Empty;
        if( !root.TryGetProperty( name, out var element ) || element.ValueKind != JsonValueKind.String )
            return false;
        // GetString returns a non-null string for a String element, which the null-forgiving
        // operator relies on.
        value = element.GetString()!;
        return true;
    }
}
