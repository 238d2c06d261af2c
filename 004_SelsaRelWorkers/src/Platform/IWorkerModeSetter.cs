/*
 * Keeps platform code for setting a process's scheduling mode, and for reading it back, behind one
 * interface.
 */
using System.Diagnostics;

namespace SelsaRel.Workers.Platform;

/// <summary>
/// Platform seam for applying and reading back a worker process's
/// scheduling mode.
/// </summary>
internal interface IWorkerModeSetter
{
    void Apply(Process process, WorkerMode mode);

    WorkerModeReadBack Read(Process process);
}
