/*
 * Workers 1: a pool starts real worker processes that answer its handshake, the frame channel
 * round-trips and bounds its frames, and disposing the pool ends its workers.
 */
using System.Buffers.Binary;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Tests.Workers;

/// <summary>
/// Two tests: one starts a single real worker, awaits its capabilities within the shared time
/// bound, checks that its process is running, then disposes the pool and checks that the process
/// has ended. The other writes a job request to an in-memory frame channel, reads it back equal,
/// and expects a too-large length header to be refused.
/// </summary>
public sealed class WorkerPoolTests
{
    [Fact]
    public async Task A_real_worker_reports_its_capabilities_and_ends_with_the_pool()
    {
        var folder = Directory.CreateTempSubdirectory("selsarel-workers-").FullName;
        var pool = WorkerTestPool.Create(folder);
        // Declared outside the try so the check after disposal can still use the worker's process
        // id.
        int[] processIds;
        try
        {
            var capabilities = await pool.GetCapabilitiesAsync().WaitAsync(WorkerTestPool.Bound);
            Assert.False(string.IsNullOrEmpty(capabilities.TesseractVersion));
            Assert.Contains("eng", capabilities.Languages);
            processIds = [.. pool.WorkerProcessIds];
            Assert.Single(processIds);
            Assert.True(WorkerTestPool.IsRunning(processIds[0]));
        }
        finally
        {
            pool.Dispose();
            Directory.Delete(folder, true);
        }
        // Runs only after Dispose, so it checks that disposing the pool ended the worker.
        Assert.False(WorkerTestPool.IsRunning(processIds[0]));
    }

    [Fact]
    public void A_frame_reads_back_equal_and_an_oversized_one_is_refused()
    {
        var page = new PageJob(new SourceRef(3, "/in/a b#1.pdf", "pw"), 2, 1);
        var ocr = new OcrJobSettings("eng+deu", 300, "/tessdata", "/user");
        using var stream = new MemoryStream();
        Framing.Write(stream, new ParentMessage { Job = new JobRequest { Id = 7, Kind = JobKind.Ocr, Page = page, Ocr = ocr } },
            ProtocolJson.Default.ParentMessage);
        // Rewinds so the read starts at the frame just written.
        stream.Position = 0;

        var job = Framing.Read(stream, ProtocolJson.Default.ParentMessage)!.Job!;
        Assert.Equal((7L, JobKind.Ocr, page, ocr), (job.Id, job.Kind, job.Page, job.Ocr));
        // The stream is now exhausted, so a further read yields null rather than throwing.
        Assert.Null(Framing.Read(stream, ProtocolJson.Default.ParentMessage));

        var header = new byte[4];
        // A bare four-byte little-endian length, one past the limit and with no payload, is enough
        // to be refused.
        BinaryPrimitives.WriteInt32LittleEndian(header, Framing.MaxPayloadBytes + 1);
        Assert.Throws<ProtocolException>(() => Framing.ReadPayload(new MemoryStream(header)));
    }
}
