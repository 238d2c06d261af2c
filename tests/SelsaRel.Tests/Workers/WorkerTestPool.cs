/*
 * Starts pools over the built SelsaRel.Workers.dll with the worker test hooks on, and the PDFs
 * their jobs read.
 */
using System.Diagnostics;
using SelsaRel.Pdf;
using SelsaRel.Workers;
using SelsaRel.Workers.Pool;

namespace SelsaRel.Tests.Workers;

internal static class WorkerTestPool
{
    /// <summary>The longest any pool call in these tests may take.</summary>
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);

    public static readonly string Tessdata = Directory.GetDirectories("/usr/share/tesseract-ocr")
        .Select(version => Path.Combine(version, "tessdata"))
        .First(folder => File.Exists(Path.Combine(folder, "eng.traineddata")));

    public static WorkerPool Create(string folder, TimeSpan? jobTimeout = null, int workers = 1,
        IWorkerActivityProbe? probe = null)
    {
        var launch = WorkerLaunch.ForDotnetAssembly(Path.Combine(AppContext.BaseDirectory, "SelsaRel.Workers.dll"))
            with
            {
                // Debian's Tesseract spreads one page over OpenMP threads that stall each other
                // when several workers recognize at once; one thread per worker keeps a page under
                // a second.
                EnvironmentVariables = new Dictionary<string, string>
                {
                    ["SELSAREL_WORKER_TEST_HOOKS"] = "1",
                    ["OMP_THREAD_LIMIT"] = "1",
                }
            };
        return new WorkerPool(launch, new WorkerPoolOptions
        {
            WorkerCount = workers,
            TessdataRoot = Tessdata,
            OcrCacheFolder = Path.Combine(folder, "ocr-cache"),
            FailureLogFolder = Path.Combine(folder, "logs"),
            JobTimeout = jobTimeout ?? TimeSpan.FromMinutes(1),
        }, CpuTopology.Current, null, null, probe);
    }

    /// <summary>A fresh folder holding a one-page PDF with the given lines.</summary>
    public static string NewPdf(out string folder, params string[] lines)
    {
        folder = Directory.CreateTempSubdirectory("selsarel-workers-").FullName;
        var path = Path.Combine(folder, "source.pdf");
        PdfDocumentBuilder.Create(path, [new PdfPageSpec(612, 792, lines)]);
        return path;
    }

    public static bool IsRunning(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
