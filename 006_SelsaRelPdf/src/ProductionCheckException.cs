/*
 * Message-only exception signalling that a PDF failed a production check.
 */
namespace SelsaRel.Pdf;

/// <summary>Thrown when a PDF fails a production check.</summary>
public sealed class ProductionCheckException : Exception
{
    public ProductionCheckException(string message) : base(message) { }
}
