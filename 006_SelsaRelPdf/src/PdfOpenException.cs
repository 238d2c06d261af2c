/*
 * Carries the failing file path and a PdfOpenError category along with the message.
 */
namespace SelsaRel.Pdf;

/// <summary>Thrown when a PDF cannot be opened.</summary>
public sealed class PdfOpenException : Exception
{
    public PdfOpenException(string path, PdfOpenError error, string message) : base(message)
    {
        FilePath = path;
        Error = error;
    }

    public string FilePath { get; }
    public PdfOpenError Error { get; }
}
