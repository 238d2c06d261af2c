/*
 * Appends each worker failure as one JSON line to worker-failures.jsonl in the log folder. A write
 * that fails is traced and dropped: the log must never fail the job it records.
 */
using System.Diagnostics;
using System.Text.Json;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers;

/// <summary>The pool's record of failed worker jobs.</summary>
internal sealed class FailureLog
{
    public const string FileName = "worker-failures.jsonl";

    private readonly Lock _gate = new();
    private readonly string _path;

    public FailureLog(string folder) => _path = Path.Combine(Path.GetFullPath(folder), FileName);

    public void Append(WorkerFailure failure)
    {
        var line = JsonSerializer.Serialize(failure, ProtocolJson.Default.WorkerFailure) + "\n";
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceError($"SelsaRel worker pool: the failure log {_path} couldn't be written: {exception.Message}");
        }
    }
}
