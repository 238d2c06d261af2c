/*
 * Applies and reads back a worker process's scheduling. On Windows that means a priority class and
 * the execution-speed power-throttling flag; on every other OS both calls do nothing. ForPlatform
 * picks the implementation once, and its flag decides whether the priority class is touched at
 * all. Apply sets the priority class before throttling and holds any priority failure until
 * throttling has succeeded. Read never throws for a vanished process: each part it cannot get
 * comes back as null.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace SelsaRel.Workers.Platform;

/// <summary>The scheduling applied to one worker process: its mode, and the priority class and efficiency
/// mode it ended up with.</summary>
internal sealed record AppliedScheduling(
    WorkerMode Mode, ProcessPriorityClass? PriorityClass, bool? EfficiencyMode);

/// <summary>Hands <see cref="WorkerScheduling"/> a platform seam — a no-op everywhere but Windows.</summary>
internal static class WorkerModeSetter
{
    /// <summary>The seam for this OS — <paramref name="lowerPriority"/> is the settings' gate for the
    /// priority-class part, and the power-throttling part is always Windows-only.</summary>
    public static IWorkerModeSetter ForPlatform(bool lowerPriority) =>
        OperatingSystem.IsWindows()
            ? new WindowsWorkerModeSetter(lowerPriority)
            : NoWorkerModeSetter.Instance;
}

/// <summary>The quiet seam off Windows — applying does nothing, and what a worker runs under elsewhere is
/// unknown, so it reads back all-unknown rather than guessing.</summary>
internal sealed class NoWorkerModeSetter : IWorkerModeSetter
{
    public static readonly NoWorkerModeSetter Instance = new();

    private NoWorkerModeSetter()
    {
    }

    public void Apply(Process process, WorkerMode mode)
    {
    }

    public WorkerModeReadBack Read(Process process) => WorkerModeReadBack.Unknown;
}

[SupportedOSPlatform("windows")]
internal sealed partial class WindowsWorkerModeSetter : IWorkerModeSetter
{
    // PROCESS_INFORMATION_CLASS is a header enum this runtime's bindings do not carry — declare the one
    // member this runs on.
    private const int ProcessPowerThrottling = 4;
    /// <summary>
    /// Version 1 of the structure. The execution-speed bit serves both as the single control
    /// selected and as its "on" value.
    /// </summary>
    private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;

    private readonly bool _lowerPriority;

    public WindowsWorkerModeSetter(bool lowerPriority) => _lowerPriority = lowerPriority;

    public unsafe void Apply(Process process, WorkerMode mode)
    {
        // Any mode other than Background counts as foreground here: it gets BelowNormal priority
        // and has execution-speed throttling explicitly switched off.
        var background = mode == WorkerMode.Background;

        // The priority class, behind the settings' gate — Idle in Background mode, otherwise Below normal.
        // Set first, and its failure recorded rather than raised, so a power-throttling failure stays the
        // one a caller sees.
        ExceptionDispatchInfo? priorityFailure = null;
        if (_lowerPriority)
        {
            try
            {
                // The setter reports a refusal as Win32Exception, which is captured below together
                // with its stack for a later rethrow.
                process.PriorityClass = background ? ProcessPriorityClass.Idle : ProcessPriorityClass.BelowNormal;
            }
            catch (Win32Exception failure)
            {
                priorityFailure = ExceptionDispatchInfo.Capture(failure);
            }
        }

        // Execution speed alone is the control that mode ever changes — StateMask carries the on/off, and
        // the other controls stay out of the ControlMask.
        var throttling = new PowerThrottlingState
        {
            Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
            ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
            StateMask = background ? PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0,
        };
        // Points at the stack-local struct. The address stays valid because the native call below
        // completes while throttling is still in scope.
        var unsafeState = &throttling;
        // A zero return means failure. SetLastError on the import keeps the error code readable
        // through GetLastPInvokeError.
        if (SetProcessInformation(
                process.SafeHandle,
                ProcessPowerThrottling,
                unsafeState,
                (uint)sizeof(PowerThrottlingState)) == 0)
        {
            throw new Win32Exception(
                Marshal.GetLastPInvokeError(), "SetProcessInformation(ProcessPowerThrottling) failed: " +
                                               Marshal.GetLastPInvokeErrorMessage());
        }

        // Rethrows the captured priority failure with its original stack trace, and only after the
        // throttling call has succeeded.
        priorityFailure?.Throw();
    }

    public unsafe WorkerModeReadBack Read(Process process)
    {
        try
        {
            var processHandle = process.SafeHandle;
            var priorityClass = GetPriorityClass(processHandle);
            var throttling = new PowerThrottlingState { Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION };
            var unsafeState = &throttling;
            // Version must be filled in before the query. A Background worker reads StateMask 0x1,
            // giving true; a foreground one reads 0, giving false; a failed call gives null.
            var executionSpeedThrottled = GetProcessInformation(
                processHandle,
                ProcessPowerThrottling,
                unsafeState,
                (uint)sizeof(PowerThrottlingState)) == 0
                ? (bool?)null
                : (throttling.StateMask & PROCESS_POWER_THROTTLING_EXECUTION_SPEED) != 0;

            // GetPriorityClass answers a failure with 0, which no valid class is — unknown.
            var actualPriorityClass = priorityClass == 0 ? (ProcessPriorityClass?)null : (ProcessPriorityClass)priorityClass;

            return new WorkerModeReadBack(actualPriorityClass, executionSpeedThrottled);
        }
        catch (Exception failure) when (failure is InvalidOperationException or Win32Exception)
        {
            // The process handle went away between the caller's alive-check and here — unknown states,
            // never a wrong one.
            return WorkerModeReadBack.Unknown;
        }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int SetProcessInformation(
        SafeProcessHandle process, int infoClass, void* info, uint size);

    /// <summary>
    /// No SetLastError here, because Read needs only success or failure, which it maps to null.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    private static unsafe partial int GetProcessInformation(
        SafeProcessHandle process, int infoClass, void* info, uint size);

    [LibraryImport("kernel32.dll")]
    private static partial uint GetPriorityClass(SafeProcessHandle process);

    /// <summary>The PROCESS_POWER_THROTTLING_STATE structure — 12 bytes, three uints, no padding.</summary>
    private struct PowerThrottlingState
    {
        public uint Version;
        /// <summary>
        /// ControlMask picks which controls StateMask speaks for. A control left out of it is left
        /// to the system.
        /// </summary>
        public uint ControlMask;
        public uint StateMask;
    }
}
