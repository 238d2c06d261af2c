/*
 * Finds processes whose file name matches this executable, keeps those whose full image path
 * matches, and drops those started with the worker switch, leaving the count of other user-facing
 * copies. Native.Query opens each process with limited query rights and reads its image and
 * command line. SplitCommandLine tokenises the command line, and IsWorkerCommandLine looks past
 * the first token for the switch. A process that can't be opened or has exited is left out of the
 * count.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
namespace SelsaRel.Updates
{
    /// <summary>
    /// Counts the other instances of the running binary by their command line: a process whose image
    /// is this <see cref="Environment.ProcessPath"/> and whose **command line doesn't carry the
    /// worker switch** (<see cref="WorkerSwitch"/>).
    /// </summary>
    /// <remarks>
    /// The command line is the discriminator, not the image path: a worker runs the same binary.
    /// Its first token, the program itself, is skipped, so a path that happens to contain the
    /// switch doesn't count.
    /// </remarks>
    internal sealed partial class AppInstances : IAppInstances
    {
        internal const string WorkerSwitch = "--worker";

        public int CountOtherWindows()
        {
            // Only Windows can be asked here for another process's image and command line.
            if (!OperatingSystem.IsWindows())
                return 0;
            // ProcessPath can be null when the path can't be determined. With nothing to compare
            // against, no other window is counted.
            var running = Environment.ProcessPath;
            if (string.IsNullOrEmpty(running))
                return 0;
            var others = 0;
            // The name match is only a coarse filter. A different program with the same file name
            // in another folder is dropped by the image-path comparison below.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(running)))
            {
                using (process)
                {
                    try
                    {
                        if (process.Id == Environment.ProcessId)
                            continue;
                        // A process this user can't open gives a null image and is skipped, so it
                        // never counts.
                        var (image, commandLine) = Native.Query(process.Id);
                        // Both paths go through GetFullPath and an ordinal, case-insensitive
                        // comparison, so a copy of the binary in another folder isn't counted.
                        if (image is null
                            || !string.Equals(Path.GetFullPath(image), Path.GetFullPath(running), StringComparison.OrdinalIgnoreCase))
                            continue;
                        // A null command line means the query failed, which is no proof of a
                        // worker, so that process still counts as a window.
                        if (commandLine is not null && IsWorkerCommandLine(commandLine))
                            continue;
                        others++;
                    }
                    // GetProcessesByName hands back processes that may have exited meanwhile: one that
                    // has gone away is, by definition, not an instance in front of the user.
                    catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
                    { }
                }
            }
            return others;
        }

        /// <summary>
        /// Whether the command line, past its first token (the program), carries the worker switch.
        /// Tokenised the way the C runtime and Windows split a command line: double quotes group,
        /// they don't separate.
        /// </summary>
        internal static bool IsWorkerCommandLine(string commandLine)
        {
            // Matching is ordinal and case-sensitive: app.exe --worker matches, but --Worker or
            // --worker=1 does not.
            foreach (var argument in SplitCommandLine(commandLine).Skip(1))
            {
                if (string.Equals(argument, WorkerSwitch, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>Argument tokens in a command line, the way the C runtime and Windows split one: whitespace separates except inside double quotes, which group without separating or appearing in the token.</summary>
        internal static IEnumerable<string> SplitCommandLine(string commandLine)
        {
            var current = new StringBuilder();
            var quoted = false;
            var inToken = false;
            foreach (var character in commandLine)
            {
                // A quote flips the quoted state and is dropped. It also starts a token, so a lone
                // "" yields an empty argument. Example: "C:\My App\app.exe" "--work"er gives C:\My
                // App\app.exe and --worker.
                if (character == '"')
                {
                    quoted = !quoted;
                    inToken = true;
                }
                else if (char.IsWhiteSpace(character) && !quoted)
                {
                    // A run of whitespace yields no empty tokens, because only a character or a
                    // quote sets inToken.
                    if (inToken)
                        yield return current.ToString();
                    current.Clear();
                    inToken = false;
                }
                else
                {
                    current.Append(character);
                    inToken = true;
                }
            }
            // The last token has no whitespace after it, so it is emitted here. An unclosed quote
            // simply runs to the end of the string.
            if (inToken)
                yield return current.ToString();
        }

        [SupportedOSPlatform("windows")]
        private static partial class Native
        {
            private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
            private const int ProcessCommandLineInformation = 60;

            /// <summary>Opens the process, queries its image path and command line, and closes the handle; a process that's already gone (or won't be opened) reads as nulls.</summary>
            public static (string? Image, string? CommandLine) Query(int processId)
            {
                // A zero handle covers both a process that has exited and one this user may not
                // query.
                var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, 0, (uint)processId);
                if (handle == 0)
                    return (null, null);
                try
                {
                    return (ImagePath(handle), CommandLine(handle));
                }
                finally
                {
                    // The handle is closed in finally, so an exception from either query doesn't
                    // leak it.
                    CloseHandle(handle);
                }
            }

            /// <summary>The full path of the process's image, or null when the query fails.</summary>
            private static unsafe string? ImagePath(nint handle)
            {
                // 32,767 characters is the longest path Windows hands back.
                var buffer = new char[32768];
                var size = (uint)buffer.Length;
                fixed (char* first = buffer)
                    return QueryFullProcessImageNameW(handle, 0, first, &size) != 0 ? new string(first, 0, (int)size) : null;
            }

            /// <summary>The process's command line, or null when the query can't produce one (the process went away, or its query is refused).</summary>
            private static unsafe string? CommandLine(nint handle)
            {
                var size = 0u;
                // The first call only reports the size of the buffer the second one needs.
                NtQueryInformationProcess(handle, ProcessCommandLineInformation, null, 0, &size);
                // A size smaller than the descriptor can't hold one, and a size above 1048576
                // bytes is refused before allocating. Either way the result is null.
                if (size < (uint)sizeof(UnicodeString) || size > 1048576)
                    return null;
                var buffer = new byte[(int)size];
                fixed (byte* first = buffer)
                {
                    // A negative NTSTATUS is a failure, so the buffer isn't read.
                    if (NtQueryInformationProcess(handle, ProcessCommandLineInformation, first, size, &size) < 0)
                        return null;
                    // The buffer opens with a UNICODE_STRING whose Buffer points at the text further on
                    // in the same array, so both are read while the array stays pinned.
                    var descriptor = (UnicodeString*)first;
                    if (descriptor->Buffer == 0)
                        return "";
                    // Length counts bytes, not characters, and excludes any terminator, hence the
                    // halving for UTF-16.
                    return new string((char*)descriptor->Buffer, 0, descriptor->Length / 2);
                }
            }

            // LibraryImport, so the marshalling is generated at compile time.
            [LibraryImport("kernel32.dll", SetLastError = true)]
            private static partial nint OpenProcess(uint desiredAccess, int inheritHandle, uint processId);

            [LibraryImport("kernel32.dll")]
            private static partial int CloseHandle(nint handle);

            [LibraryImport("kernel32.dll", SetLastError = true)]
            private static unsafe partial int QueryFullProcessImageNameW(nint process, uint flags, char* exeName, uint* size);

            [LibraryImport("ntdll.dll")]
            private static unsafe partial int NtQueryInformationProcess(nint process, int informationClass, void* information, uint length, uint* returnLength);

            /// <summary>
            /// Mirrors the native UNICODE_STRING: two 16-bit lengths, then a pointer. Default
            /// sequential layout pads Buffer to pointer alignment on both 32-bit and 64-bit.
            /// </summary>
            private struct UnicodeString
            {
                public ushort Length;
                public ushort MaximumLength;
                public nint Buffer;
            }
        }
    }
}
