/*
 * Defines the render quality levels and the reasons a document may fail to open.
 */
namespace SelsaRel.Pdf
{
    public enum RenderQuality
    {
        Thumbnail,
        Full,
        /// <summary>Exact pixels for recognition: no annotations, limited image cache.</summary>
        Sharp,
    }

    public enum PdfOpenError
    {
        FileNotFound,
        PasswordRequired,
        BadFormat,
        UnsupportedSecurity,
        Unknown,
        /// <summary>A load that failed without a reason reported with it.</summary>
        LoadFailed,
    }
}
