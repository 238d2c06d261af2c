/*
 * Callbacks a worker process raises on its owner: the hello, each job response, and its exit. The
 * exit call carries an exit code and a protocol error, and either one may be null.
 */
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Pool;

/// <summary>
/// WorkerProcess's ownership contract. Kept an interface so the
/// process's reader can be exercised without a real pool.
/// </summary>
internal interface IWorkerProcessOwner
{
    /// <summary>
    /// Each callback passes the process along with its message, so one owner can tell apart the
    /// many workers it serves.
    /// </summary>
    void OnHello(WorkerProcess process, HelloMessage hello);
    void OnResponse(WorkerProcess process, JobResponse response);

    /// <summary>
    /// Covers the pipe EOF / process death.
    /// </summary>
    void OnExited(WorkerProcess process, int? exitCode, string? protocolError);
}
