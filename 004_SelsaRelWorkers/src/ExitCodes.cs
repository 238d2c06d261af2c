/*
 * Puts a worker's exit code into words for failure reports: the worker's own codes, the signals a
 * Unix process ends with (reported as 128 plus the signal number) and the Windows crash statuses.
 */
using System.Globalization;

namespace SelsaRel.Workers;

/// <summary>What a worker process's exit code means.</summary>
internal static class ExitCodes
{
    /// <summary>"exit code 134: aborted (SIGABRT)".</summary>
    public static string Describe(int code)
    {
        var meaning = code switch
        {
            90 => "the channel from the parent was corrupt",
            91 => "out of memory",
            unchecked((int)0xC0000005) => "access violation",
            unchecked((int)0xC00000FD) => "stack overflow",
            unchecked((int)0xC0000409) => "fail-fast exit",
            unchecked((int)0xE0434352) => "unhandled .NET exception",
            _ when !OperatingSystem.IsWindows() && code > 128 && code < 160 => Signal(code - 128),
            _ => null
        };
        var number = OperatingSystem.IsWindows() && code < 0
            ? "0x" + code.ToString("X8", CultureInfo.InvariantCulture)
            : code.ToString(CultureInfo.InvariantCulture);
        return meaning is null ? "exit code " + number : "exit code " + number + ": " + meaning;
    }

    private static string Signal(int signal) => signal switch
    {
        4 => "illegal instruction (SIGILL)",
        6 => "aborted (SIGABRT)",
        7 => "bus error (SIGBUS)",
        8 => "arithmetic error (SIGFPE)",
        9 => "killed (SIGKILL)",
        11 => "segmentation fault (SIGSEGV)",
        15 => "terminated (SIGTERM)",
        _ => string.Create(CultureInfo.InvariantCulture, $"ended by signal {signal}")
    };
}
