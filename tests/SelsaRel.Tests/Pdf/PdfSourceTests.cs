/*
 * Tests the PDF layer. PdfSourceCatalog opens sources by id and reports page sizes, and
 * RenderScheduler renders pages through PageRenderer on worker threads and can cancel jobs that
 * are still queued. Opening fails with typed errors, and PdfPortfolioWriter embeds whole files.
 * Source PDFs come from PdfTestFiles, and the catalog is disposed before the files.
 */
using System.Text;
using SelsaRel.Core.Export;
using SelsaRel.Pdf;

namespace SelsaRel.Tests.Pdf;

public sealed class PdfSourceTests : IDisposable
{
    private readonly PdfTestFiles _files = new();
    private readonly PdfSourceCatalog _catalog = new();

    public void Dispose()
    {
        _catalog.Dispose();
        _files.Dispose();
    }

    [Fact]
    public async Task OpenedSourceRendersItsTextThroughTheScheduler()
    {
        var path = _files.Create("a.pdf", new PdfPageSpec(612, 792, ["Hello render"]), new PdfPageSpec(300, 400, []));
        // Open returns the page count; page 1 is the blank 300 by 400 page.
        Assert.Equal(2, _catalog.Open(1, path));
        Assert.Equal(new PageSize(300, 400), _catalog.GetPageSize(1, 1));

        using var scheduler = new RenderScheduler(new PageRenderer(_catalog));
        // RenderRequest(1, 0, 0, 612, 792) comes back as a 612 by 792 bitmap.
        using var page = await scheduler.Enqueue(new RenderRequest(1, 0, 0, 612, 792), RenderPriority.High).Task;
        Assert.Equal((612, 792), (page.Width, page.Height));
        // Counts pixels whose first byte is below 128 in the top 80 rows and first 300 columns, at
        // four bytes per pixel and Stride bytes per row. More than 100 dark pixels shows the text
        // was drawn.
        int dark = 0;
        for (int y = 0; y < 80; y++)
            for (int x = 0; x < 300; x++)
                if (page.Pixels[y * page.Stride + x * 4] < 128) dark++;
        Assert.True(dark > 100, $"{dark} dark pixels");
    }

    [Fact]
    public void QueuedRenderCancelledBeforeItStartsNeverRuns()
    {
        var path = _files.Create("c.pdf", new PdfPageSpec(200, 200, ["x"]));
        _catalog.Open(1, path);
        using var scheduler = new RenderScheduler(new PageRenderer(_catalog), workers: 1);
        RenderJob running, queued;
        // While this thread holds the PDFium lock, the one worker blocks inside the first render.
        using (PdfiumLibrary.Enter())
        {
            running = scheduler.Enqueue(new RenderRequest(1, 0, 0, 50, 50), RenderPriority.Normal);
            queued = scheduler.Enqueue(new RenderRequest(1, 0, 0, 60, 60), RenderPriority.Low);
            // The low-priority job has not started yet, so it can still be cancelled.
            Assert.True(scheduler.TryCancelQueued(queued));
        }

        // Once the lock is released the running render finishes, and its bitmap is disposed.
        Assert.True(running.Task.Wait(TimeSpan.FromSeconds(30)));
        running.Task.Result.Dispose();
        Assert.True(queued.Task.IsCanceled);
        // A job that has already run can no longer be cancelled as queued.
        Assert.False(scheduler.TryCancelQueued(running));
    }

    [Fact]
    public void MissingFileAndWrongPasswordFailToOpen()
    {
        // A missing path fails with FileNotFound.
        var missing = Assert.Throws<PdfOpenException>(() => _catalog.Open(1, Path.Combine(_files.Folder, "none.pdf")));
        Assert.Equal(PdfOpenError.FileNotFound, missing.Error);

        // A standard security handler whose /U matches no password.
        var path = _files.Create("locked.pdf", new PdfPageSpec(200, 200, ["secret"]));
        // Latin1 maps each byte to one char and back, so the binary PDF survives the text replace.
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        string zeros = new('0', 64);
        // The encryption dictionary is inserted at the start of the trailer dictionary, ahead of
        // its existing entries.
        pdf = pdf.Replace("trailer\r\n<<", $"trailer\r\n<</Encrypt<</Filter/Standard/V 1/R 2/O<{zeros}>/U<{zeros}>/P -4>>");
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(pdf));
        // Opening with a password that fails the check reports PasswordRequired.
        var locked = Assert.Throws<PdfOpenException>(() => _catalog.Open(2, path, "wrong"));
        Assert.Equal(PdfOpenError.PasswordRequired, locked.Error);
    }

    [Fact]
    public void PortfolioEmbedsEachFile()
    {
        var a = _files.Create("a.pdf", new PdfPageSpec(200, 200, ["a"]));
        var b = _files.Create("b.pdf", new PdfPageSpec(200, 200, ["b"]));
        var output = Path.Combine(_files.Folder, "portfolio.pdf");
        PdfPortfolioWriter.Write(output, new PdfPortfolioPlan([new("A.pdf", a, "first"), new("B.pdf", b, "second")], "Both"), default);

        // PdfPig reads the output back on its own, and each embedded file must match its source
        // byte for byte.
        using var document = UglyToad.PdfPig.PdfDocument.Open(output);
        Assert.True(document.Advanced.TryGetEmbeddedFiles(out var embedded));
        Assert.Equal(File.ReadAllBytes(a), embedded.Single(f => f.Name == "A.pdf").Bytes);
        Assert.Equal(File.ReadAllBytes(b), embedded.Single(f => f.Name == "B.pdf").Bytes);
    }
}
