/*
 * Writes test PDFs into a temporary folder that each instance creates for itself. Pages come
 * either from PdfDocumentBuilder, given page specs, or from a five-object PDF put together by hand
 * around a given content stream. Dispose deletes the folder and every file written in it.
 */
using System.Text;
using SelsaRel.Pdf;

namespace SelsaRel.Tests.Pdf;

/// <summary>A temporary folder for PDFs the tests make, removed with the test class.</summary>
public sealed class PdfTestFiles : IDisposable
{
    /// <summary>
    /// Made once per instance, with a unique name under the system temp folder, so parallel test
    /// classes never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("selsarel-pdf-").FullName;

    public string Create(string name, params PdfPageSpec[] pages)
    {
        var path = Path.Combine(Folder, name);
        PdfDocumentBuilder.Create(path, pages);
        return path;
    }

    /// <summary>A one-page PDF whose page content is exactly <paramref name="content"/>, written by hand, with Helvetica as /F1.</summary>
    public string CreateWithContent(string name, float width, float height, string content)
    {
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        // The offsets are taken from StringBuilder.Length, and the text is written as Latin1 at
        // one byte per char, so they match byte offsets only while the content stays within
        // Latin1; the same holds for /Length.
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        int xref = pdf.Length;
        // Every xref entry is 20 bytes because of the \r\n ending; entry 0 is the head of the free
        // list, with generation 65535.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f\r\n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n\r\n");
        // startxref gives the byte offset of the "xref" keyword, which was taken just before the
        // table was appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(Folder, name);
        File.WriteAllText(path, pdf.ToString(), Encoding.Latin1);
        return path;
    }

    public void Dispose()
    {
        // An IOException is swallowed, so a file that is still held open leaves the folder behind
        // but doesn't fail the test.
        try { Directory.Delete(Folder, recursive: true); }
        catch (IOException) { }
    }
}
