/*
 * Defines the internal two-value scheduling mode that is applied to worker processes.
 */
namespace SelsaRel.Workers.Platform;

/// <summary>
/// The two-mode scheduling model. Background = idle-prioritized class;
/// Export = full-speed class.
/// </summary>
internal enum WorkerMode
{
    Background,
    Export,
}
