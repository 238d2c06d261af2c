/*
 * The production writer as the exporter calls it: IPdfProductionWriter.WriteDocument with
 * metadata, hashes and a stamp check, over sources made by PdfDocumentBuilder. The output is read
 * back with PDFium (text, page rotation and the stamp's box), and with PdfPig and the source
 * readers (Info, XMP, outline).
 */
using System.Security.Cryptography;
using System.Text;
using SelsaRel.Core.Export;
using SelsaRel.Core.Model;
using SelsaRel.Pdf;
using SelsaRel.Pdf.Interop;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Outline;

namespace SelsaRel.Tests.Pdf;

public sealed class ProductionWriterTests : IDisposable
{
    private readonly PdfTestFiles _files = new();
    private readonly PdfSourceCatalog _catalog = new();

    public void Dispose()
    {
        _catalog.Dispose();
        _files.Dispose();
    }

    [Fact]
    public void Pages_from_two_sources_come_out_in_order_stamped_upright_and_hashed()
    {
        string a = Source("a.pdf", [new(612, 792, ["A one"]), new(612, 792, ["A two"])]);
        string b = Source("b.pdf", [new(612, 792, ["B one"], Rotate: 1)]);
        string output = Path.Combine(_files.Folder, "out", "doc.pdf");

        var written = Write(output, null, FileHashes.Sha256, StampCheck.EveryPage,
            [new(1, a, 0, 0, [Bates("ABC000001")]), new(2, b, 0, 0, [Bates("ABC000002")]), new(1, a, 1, 0, [Bates("ABC000003")])]);

        Assert.Equal(SHA256.HashData(File.ReadAllBytes(output)), written.Sha256);
        Assert.Equal(new FileInfo(output).Length, written.Length);
        Assert.Equal(3, written.StampedPages);
        string[] expected = ["A one", "B one", "A two"];
        for (int i = 0; i < 3; i++)
        {
            string text = Text(output, i);
            Assert.Contains(expected[i], text);
            Assert.Contains($"ABC00000{i + 1}", text);
        }

        // Bottom right as the page is seen, 18 pt in: on the upright pages that is the box's
        // right and bottom; a quarter turn clockwise shows the box's right edge as the seen bottom
        // and its top as the seen right, and the text runs up the page.
        var upright = Stamp(output, 0);
        Assert.Equal(0, upright.Rotation);
        Near(594, upright.Right);
        Near(18, upright.Bottom);
        var turned = Stamp(output, 1);
        Assert.Equal(1, turned.Rotation);
        Near(594, turned.Right);
        Near(774, turned.Top);
        Assert.True(turned.Top - turned.Bottom > 3 * (turned.Right - turned.Left));
    }

    [Fact]
    public void A_page_that_leaves_a_q_open_is_wrapped_and_its_stamp_still_verifies()
    {
        // The content clips to an inch inside the page edges and halves everything after it, and
        // never restores the state, so a stamp appended as is would be clipped away.
        string source = HandWritten("open-q.pdf", "q 72 72 468 648 re W n 0.5 0 0 0.5 0 0 cm BT /F1 24 Tf 288 800 Td (Halved) Tj ET");
        string output = Path.Combine(_files.Folder, "open-q-out.pdf");

        var written = Write(output, null, FileHashes.None, StampCheck.EveryPage,
            [new(1, source, 0, 0, [Bates("ABC000001", StampPosition.BottomLeft)])]);

        Assert.Equal(1, written.CheckedPages);
        Assert.Contains("ABC000001", Text(output, 0));
        var stamp = Stamp(output, 0);
        Near(18, stamp.Left);
        Near(18, stamp.Bottom);
        Assert.InRange(stamp.Top - stamp.Bottom, 6, 12);
    }

    [Fact]
    public void Metadata_and_bookmarks_from_the_plan_are_in_the_output()
    {
        string source = Source("m.pdf", [new(612, 792, ["One"]), new(612, 792, ["Two"])]);
        string output = Path.Combine(_files.Folder, "m-out.pdf");
        byte[] xmp = Encoding.UTF8.GetBytes("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"/></x:xmpmeta>");
        var plan = new PdfMetadataPlan(true, new Dictionary<string, string?> { ["Title"] = "Exhibit Ω (1)", ["Author"] = "Counsel" }, xmp)
        {
            Outline = [new("Letter", 0, 0), new("Enclosure", 1, 1), new("Reply", 0, 1)],
        };

        Write(output, plan, FileHashes.None, StampCheck.EveryPage,
            [new(1, source, 0, 0, [Bates("ABC000001")]), new(1, source, 1, 0, [Bates("ABC000002")])]);

        using var pdf = PdfDocument.Open(output);
        Assert.Equal(("Exhibit Ω (1)", "Counsel"), (pdf.Information.Title, pdf.Information.Author));
        Assert.True(pdf.TryGetXmpMetadata(out var metadata));
        Assert.Equal(xmp, metadata.GetXmlBytes().ToArray());
        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        var tree = bookmarks.Roots.Select(r => (r.Title, Page(r), r.Children.Select(c => (c.Title, Page(c))).ToArray())).ToArray();
        Assert.Equal([("Letter", 1, [("Enclosure", 2)]), ("Reply", 2, [])], tree);

        // The same file as the program reads a source back: its metadata and its bookmarks.
        var read = new PdfSourceMetadataReader(_catalog).Read(2, output);
        Assert.Equal("Exhibit Ω (1)", read.Info["Title"]);
        Assert.Equal(xmp, read.Xmp);
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(output))), read.Sha1);
        _catalog.Open(2, output);
        Assert.Equal([new PdfBookmark("Letter", 0, 0), new PdfBookmark("Enclosure", 1, 1), new PdfBookmark("Reply", 0, 1)],
            _catalog.GetBookmarks(2));
    }

    [Fact]
    public void An_endorsement_wider_than_its_page_is_reported_as_not_fitting()
    {
        string source = Source("s.pdf", [new(144, 144, ["Small"]), new(612, 792, ["Large"])]);
        string output = Path.Combine(_files.Folder, "s-out.pdf");
        var endorsement = new PageStamp("CONFIDENTIAL - SUBJECT TO PROTECTIVE ORDER", StampPosition.TopCenter, 12, 18, true, true, 0xFF0000);

        var written = Write(output, null, FileHashes.None, StampCheck.AtRiskPages,
            [new(1, source, 0, 0, [endorsement]), new(1, source, 1, 0, [endorsement])]);

        Assert.Equal([0], written.StampsNotFitting);
        Assert.Equal(2, written.StampedPages);
    }

    /// <summary>Within a point and a half: the stamp's box is measured from its glyphs.</summary>
    private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 1.5f, expected + 1.5f);

    private WrittenFile Write(string output, PdfMetadataPlan? metadata, FileHashes hashes, StampCheck check, ProductionPage[] pages)
    {
        IPdfProductionWriter writer = new PdfiumProductionWriter(_catalog);
        return writer.WriteDocument(output, pages, metadata!, hashes, check, CancellationToken.None);
    }

    private static PageStamp Bates(string text, StampPosition position = StampPosition.BottomRight) =>
        new(text, position, 10, 18, false, false, 0);

    /// <summary>The page's text as PDFium extracts it.</summary>
    private static string Text(string path, int pageIndex)
    {
        using var catalog = new PdfSourceCatalog();
        return new PdfiumTextExtractor(catalog).ExtractPageText(1, path, pageIndex);
    }

    private static int Page(BookmarkNode node) => ((DocumentBookmarkNode)node).PageNumber;

    private string Source(string name, PdfPageSpec[] pages) => _files.Create(name, pages);

    /// <summary>A one-page US Letter PDF with <paramref name="content"/> as its content stream and Helvetica as /F1.</summary>
    private string HandWritten(string name, string content) => _files.CreateWithContent(name, 612, 792, content);

    /// <summary>The page's rotation and the box of its last object, which is the stamp's text.</summary>
    private static (int Rotation, float Left, float Bottom, float Right, float Top) Stamp(string path, int pageIndex)
    {
        using (PdfiumLibrary.Enter())
        {
            IntPtr document = PdfSourceCatalog.LoadDocumentLocked(path, null);
            IntPtr page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
            try
            {
                IntPtr stamp = PdfiumNative.FPDFPage_GetObject(page, PdfiumNative.FPDFPage_CountObjects(page) - 1);
                Assert.Equal((int)PdfPageObjectKind.Text, PdfiumNative.FPDFPageObj_GetType(stamp));
                PdfiumNative.FPDFPageObj_GetBounds(stamp, out float left, out float bottom, out float right, out float top);
                return (PdfiumNative.FPDFPage_GetRotation(page), left, bottom, right, top);
            }
            finally
            {
                PdfiumNative.FPDF_ClosePage(page);
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }
    }
}
