/*
 * Holds the manifest's fixed format names and identifiers, loads its JSON Schema from an embedded
 * resource once on first request, and builds checksum file names and their single-line contents in
 * the sha256sum layout of hex digest, two spaces and file name.
 */
using System;
using System.IO;

namespace SelsaRel.Core.Export;

/// <summary>
/// Constants for the integration manifest a production export writes, and the JSON Schema
/// that validates it. The schema file ships inside the assembly.
///  </summary>
public static class ProductionManifest
{
    public const string Format = "selsarel.production";
    public const int FormatVersion = 1;

    /// <summary>The <c>$schema</c> identifier the manifest names itself with.</summary>
    public const string SchemaId =
        "https://vendor.example/schemas/selsarel-production-1.schema.json";

    /// <summary>File name the manifest schema is written under.</summary>
    public const string SchemaFileName = "selsarel-production-1.schema.json";

    /// <summary>Extension appended to a file name to make its SHA-256 checksum file's name</summary>
    public const string ChecksumExtension = ".sha256";

    // Embedded rather than read from a project folder path, so the schema is resolved the
    // same way under dotnet test, dotnet exec and a published single file.
    private const string SchemaResource = "SelsaRel.Core.Export.selsarel-production-1.schema.json";

    /// <summary>
    /// Lazy uses thread-safe execution by default, so concurrent first calls read the resource once
    /// and later calls get the cached string; a missing resource's exception is cached too and
    /// rethrown on every access.
    /// </summary>
    private static readonly Lazy<string> s_schema = new(() =>
    {
        using var stream = typeof(ProductionManifest).Assembly
                               .GetManifestResourceStream(SchemaResource)
                           ?? throw new InvalidOperationException(
                               $"The embedded resource {SchemaResource} is missing.");
        // The encoding has no preamble and BOM detection is off, so nothing is stripped and the
        // text comes back exactly as stored.
        using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false), false);
        return reader.ReadToEnd();
    });

    /// <summary>The manifest JSON Schema, exactly as shipped in the assembly.</summary>
    public static string GetSchemaJson() => s_schema.Value;

    /// <summary>The checksum file name for a package or manifest file.</summary>
    public static string ChecksumFileName(string manifestFileName)
        => manifestFileName + ChecksumExtension;

    /// <summary>The text written to a checksum file: GNU-style, hex then two spaces then the name.</summary>
    internal static string ChecksumLine(ReadOnlySpan<byte> sha256, string manifestFileName)
        => Convert.ToHexStringLower(sha256) + "  " + manifestFileName + "\n";
}
