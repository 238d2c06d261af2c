/*
 * Builds the text of an importable licence file and names the file after the computer. Create
 * writes the header and the token as the first two lines, then a blank line and a summary drawn
 * from the claims. FileNameFor turns any computer name into a usable file name with the licence
 * extension.
 */
namespace SelsaRel.Licensing;

using System;
using System.Collections.Generic;
using System.Text;

// A .unzlic file: a header line, the token on one line, and a readable block.
internal static class LicenceFile
{
    public const string Header = "SelsaRel licence";
    public const string Extension = ".unzlic";

    /// <summary>
    /// Every line ends in CRLF on every platform because Line appends it itself. The Holder and
    /// Trial ends lines appear only when set. With Offline false a Check in by line is written,
    /// showing never when LeaseUntil is null. With Offline true, only Pro gets an Expires line.
    /// </summary>
    public static string Create( string token, LicenceClaims claims )
    {
        var sb = new StringBuilder();
        void Line( string text ) => sb.Append( text ).Append( "\r\n" );

        Line( Header );
        Line( token );
        Line( "" );
        Line( $"Licence:     {claims.LicenceId} (key ending {claims.KeyLast4})" );
        // Trial names its major version alone, while Pro covers that version and earlier; Seats of
        // 1 reads 1 computer and 3 reads 3 computers.
        var kind = claims.Edition == LicenceEdition.Trial
            ? $"Trial, SelsaRel {claims.MajorVersion}.x, {Machines( claims.Seats )}"
            : $"Pro, SelsaRel {claims.MajorVersion}.x and earlier, {Machines( claims.Seats )}";
        Line( "Edition:     " + kind );
        if( !string.IsNullOrWhiteSpace( claims.Holder ) )
            Line( "Licensed to: " + claims.Holder );
        Line( $"Computer:    {claims.MachineName} ({claims.MachineId})" );
        Line( "Issued:      " + Utc( claims.IssuedAt ) );
        if( claims.ExpiresAt is { } trialEnds )
            Line( "Trial ends:  " + Utc( trialEnds ) );
        if( !claims.Offline )
            Line( "Check in by: " + ( claims.LeaseUntil is { } checkIn ? Utc( checkIn ) : "never" ) );
        else if( claims.Edition == LicenceEdition.Pro )
            Line( "Expires:     " + ( claims.LeaseUntil is { } until ? Utc( until ) : "never" ) );
        Line( "" );
        Line( "Import this file in SelsaRel's licence window (offline activation)." );
        Line( "It works only on the computer named above." );
        // The renewal hint appears only for an offline Pro licence that carries an end date.
        if( claims is { Offline: true, Edition: LicenceEdition.Pro, LeaseUntil: not null } )
            Line( "Before it expires, make a new one on the portal's offline page and import that." );
        return sb.ToString();
    }

    public static string FileNameFor( string machineName )
    {
        // The explicit characters are added because GetInvalidFileNameChars lists only a few of
        // them off Windows, so the same name comes out on every platform.
        var invalid = new HashSet<char>( System.IO.Path.GetInvalidFileNameChars() ) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
        var builder = new StringBuilder();
        // Each rejected or control character becomes one underscore, so PC:01 gives PC_01.unzlic.
        foreach( var ch in machineName.Trim() )
            builder.Append( invalid.Contains( ch ) || char.IsControl( ch ) ? '_' : ch );

        // Dots and spaces are trimmed from both ends, and if nothing is left, as for ... or an
        // empty name, the file is called licence.unzlic.
        var safe = builder.ToString().Trim( '.', ' ' );
        return ( safe.Length == 0 ? "licence" : safe ) + Extension;
    }

    private static string Machines( int seats ) => seats == 1 ? "1 computer" : seats + " computers";

    /// <summary>
    /// Times are always printed in UTC with the invariant culture, so 14:30 at +02:00 prints as
    /// 12:30 UTC.
    /// </summary>
    private static string Utc( DateTimeOffset time ) => time.ToUniversalTime().ToString( "yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture );
}
