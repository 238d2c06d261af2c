/*
 * Defines the exceptions an export throws: one for settings that fail validation, which keeps the
 * full result, and one that wraps the error raised while a named file was being written.
 */
using System;
using System.Linq;

namespace SelsaRel.Core.Export;

/// <summary>Thrown when export settings fail validation.</summary>
public sealed class ExportValidationException : Exception
{
    /// <summary>
    /// The message joins each error's text with semicolons; an empty error list leaves only the
    /// prefix.
    /// </summary>
    public ExportValidationException(ExportValidationResult result)
        : base("Export settings are not valid: " + string.Join("; ", result.Errors.Select(e => e.Message)))
        => Result = result;

    public ExportValidationResult Result { get; }
}

/// <summary>Thrown when the export stops while writing a file.</summary>
public sealed class ExportFailedException : Exception
{
    public ExportFailedException(string fileName, Exception inner)
        : base($"The export stopped while writing {fileName}: {inner.Message}", inner)
        => FileName = fileName;

    public string FileName { get; }
}
