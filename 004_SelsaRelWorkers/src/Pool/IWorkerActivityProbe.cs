/*
 * Declares the single sampling call the watchdog makes on a worker. Its result is nullable, so a
 * probe can return no sample.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>
/// Samples the activity of a worker so the watchdog has numbers it
/// can diff between samples.
/// </summary>
internal interface IWorkerActivityProbe
{
    ActivitySample? Sample(WorkerProcess process);
}
