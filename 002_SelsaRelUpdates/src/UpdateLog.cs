/*
 * Funnels log lines from the update code and from Velopack into one sink the host sets, prefixing
 * "Updates: " or "Velopack: " so each line's source shows. A null sink drops everything, and a
 * sink that throws is ignored, so logging doesn't change the outcome of an update step.
 */
using System.Diagnostics;
using Velopack.Logging;
namespace SelsaRel.Updates;
/// <summary>
/// Where the update code records what it did and why an update can't happen, through a sink the
/// app installs.
/// </summary>
/// <remarks>
/// Velopack's own Trace and Debug messages are left out: its adapter passes Information and up.
/// </remarks>
public static class UpdateLog
{
    /// <summary>Where log lines go, with their level; null drops them.</summary>
    public static Action<UpdateLogLevel, string, Exception?>? Sink { get; set; }

    /// <summary>Hands Velopack's own messages to <see cref="Sink"/>, for Velopack's <c>UpdateManager</c>.</summary>
    public static IVelopackLogger VelopackLogger { get; } = new VelopackLogAdapter();

    internal static void Info(string message) => Write(UpdateLogLevel.Info, message, null);

    internal static void Warn(string message, Exception? exception = null) => Write(UpdateLogLevel.Warning, message, exception);

    internal static void Error(string message, Exception? exception = null) => Write(UpdateLogLevel.Error, message, exception);

    /// <summary>
    /// A sink that throws must not take the update code down with it, so its exceptions are
    /// swallowed.
    /// </summary>
    private static void Write(UpdateLogLevel level, string message, Exception? exception)
    {
        try
        {
            // Sink is read once per call, so the host can replace or clear it at any time without
            // locking.
            Sink?.Invoke(level, "Updates: " + message, exception);
        }
        catch (Exception) { }
    }

    private sealed class VelopackLogAdapter : IVelopackLogger
    {
        public void Log(VelopackLogLevel logLevel, string message, Exception? exception)
        {
            // Trace and Debug sit below Information in the enum, so they return here before any
            // mapping.
            if (logLevel < VelopackLogLevel.Information)
                return;
            // Information and Warning map across directly. Any other level that gets this far,
            // such as Error or Critical, becomes Error.
            var level = logLevel switch
            {
                VelopackLogLevel.Information => UpdateLogLevel.Info,
                VelopackLogLevel.Warning => UpdateLogLevel.Warning,
                _ => UpdateLogLevel.Error,
            };
            // Swallowed, same as Write: Velopack's threads and ours must not die to a sink throw.
            try
            {
                Sink?.Invoke(level, "Velopack: " + message, exception);
            }
            catch (Exception) { }
        }
    }
}
