/*
 * Defines the two render quality levels and the reasons a document may fail to open.
 */
namespace SelsaRel.Pdf
{
    public enum RenderQuality
    {
        Thumbnail,
        Full,
    }

    public enum PdfOpenError
    {
        FileNotFound,
        PasswordRequired,
        BadFormat,
        UnsupportedSecurity,
        Unknown,
    }
}
