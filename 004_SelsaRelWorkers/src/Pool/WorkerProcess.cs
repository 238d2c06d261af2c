/*
 * One running worker process and its job channel. Launch starts the child with redirected
 * standard input and output as the frame channel, gives it the launch's environment variables and
 * starts draining its standard error into a bounded tail. Begin sends the configuration and starts
 * the reader thread, which hands each hello and response to the owner; when the channel ends or
 * breaks, the reader waits for the process to end and reports the exit once. Stop records the
 * first reason given and kills the process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using SelsaRel.Workers.Platform;
using SelsaRel.Workers.Protocol;

namespace SelsaRel.Workers.Pool;

/// <summary>A worker child process as the pool sees it.</summary>
internal sealed class WorkerProcess
{
    /// <summary>How much of the end of the worker's standard error is kept for failure reports.</summary>
    private const int StderrTailChars = 8 * 1024;

    /// <summary>How long a worker whose channel ended gets to exit before it is killed.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(5);

    private readonly Process _process;
    private readonly IWorkerProcessOwner _owner;
    private readonly Lock _sendLock = new();
    private readonly Lock _modeLock = new();
    private readonly StringBuilder _stderr = new();
    private readonly Thread _stderrReader;
    /// <summary>Set once the exit has been reported to the owner.</summary>
    private readonly ManualResetEventSlim _exited = new();
    private string? _stopReason;

    private WorkerProcess(Process process, IWorkerProcessOwner owner, WorkerSlot slot)
    {
        _process = process;
        _owner = owner;
        Slot = slot;
        ProcessId = process.Id;
        _stderrReader = new Thread(DrainStderr) { IsBackground = true, Name = "SelsaRel worker stderr" };
        _stderrReader.Start();
    }

    public int ProcessId { get; }
    public WorkerSlot Slot { get; }

    /// <summary>The mode the pool wants the worker in; set under the pool's lock.</summary>
    public WorkerMode? DesiredMode { get; set; }

    /// <summary>The scheduling last applied and read back.</summary>
    public AppliedScheduling? Applied { get; private set; }

    /// <summary>The first reason the worker was stopped for, or null when nobody stopped it.</summary>
    public string? StopReason => Volatile.Read(ref _stopReason);

    /// <summary>The end of what the worker wrote to its standard error.</summary>
    public string StderrTail
    {
        get
        {
            lock (_stderr)
            {
                return _stderr.ToString();
            }
        }
    }

    /// <summary>Starts a worker process; the job object, when given, ends it with this process.</summary>
    public static WorkerProcess Launch(WorkerLaunch launch, IWorkerProcessOwner owner, WorkerSlot slot,
        bool belowNormalPriority, WindowsJobObject? jobObject)
    {
        var info = new ProcessStartInfo(launch.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in launch.Arguments)
        {
            info.ArgumentList.Add(argument);
        }
        if (launch.EnvironmentVariables is { } variables)
        {
            foreach (var (name, value) in variables)
            {
                info.Environment[name] = value;
            }
        }
        var process = Process.Start(info)
            ?? throw new InvalidOperationException("The worker process didn't start.");
        if (OperatingSystem.IsWindows())
        {
            jobObject?.TryAssign(process);
            if (belowNormalPriority)
            {
                TryRun(() => process.PriorityClass = ProcessPriorityClass.BelowNormal);
            }
        }
        return new WorkerProcess(process, owner, slot);
    }

    /// <summary>Sends the configuration and starts reading the worker's messages.</summary>
    public void Begin(ConfigureMessage configuration)
    {
        new Thread(ReadMessages) { IsBackground = true, Name = "SelsaRel worker channel" }.Start();
        TrySend(new ParentMessage { Configure = configuration });
    }

    /// <summary>Sends one message; false once the channel is gone.</summary>
    public bool TrySend(ParentMessage message)
    {
        try
        {
            lock (_sendLock)
            {
                Framing.Write(_process.StandardInput.BaseStream, message, ProtocolJson.Default.ParentMessage);
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Kills the worker; the first reason given is the one its exit reports.</summary>
    public void Stop(string reason)
    {
        Interlocked.CompareExchange(ref _stopReason, reason, null);
        Kill();
    }

    /// <summary>Waits until the worker has ended and its exit was reported.</summary>
    public bool WaitForExit(TimeSpan timeout) => _exited.Wait(timeout);

    /// <summary>
    /// Applies the desired mode if it isn't applied yet and returns what the worker then runs
    /// under, or null when nothing was applied.
    /// </summary>
    public AppliedScheduling? ApplyLatest(IWorkerModeSetter modes)
    {
        lock (_modeLock)
        {
            if (DesiredMode is not { } mode || Applied?.Mode == mode || _process.HasExited)
            {
                return null;
            }
            modes.Apply(_process, mode);
            var readBack = modes.Read(_process);
            Applied = new AppliedScheduling(mode, readBack.PriorityClass, readBack.ExecutionSpeedThrottled);
            return Applied;
        }
    }

    /// <summary>What the worker has used so far, or null when it has ended.</summary>
    public WorkerResources? TrySample() => WorkerActivityProbe.Read(_process, Slot.Index);

    private void ReadMessages()
    {
        string? protocolError = null;
        try
        {
            var output = _process.StandardOutput.BaseStream;
            while (Framing.Read(output, ProtocolJson.Default.WorkerMessage) is { } message)
            {
                if (message.Hello is { } hello)
                {
                    _owner.OnHello(this, hello);
                }
                else if (message.Response is { } response)
                {
                    _owner.OnResponse(this, response);
                }
            }
        }
        catch (ProtocolException exception)
        {
            // Every later frame may be misread too: the worker is ended.
            protocolError = exception.Message;
            Kill();
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // The channel broke: the process is ending.
        }

        int? exitCode = null;
        try
        {
            if (!_process.WaitForExit(ExitWait))
            {
                Kill();
                _process.WaitForExit(ExitWait);
            }
            if (_process.HasExited)
            {
                exitCode = _process.ExitCode;
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
        }
        // The tail is complete once the worker's end of the pipe is closed.
        _stderrReader.Join(ExitWait);
        try
        {
            _owner.OnExited(this, exitCode, protocolError);
        }
        finally
        {
            _exited.Set();
            _process.StandardInput.Dispose();
            _process.Dispose();
        }
    }

    private void DrainStderr()
    {
        try
        {
            var buffer = new char[4096];
            int read;
            while ((read = _process.StandardError.Read(buffer, 0, buffer.Length)) > 0)
            {
                lock (_stderr)
                {
                    _stderr.Append(buffer, 0, read);
                    if (_stderr.Length > StderrTailChars)
                    {
                        _stderr.Remove(0, _stderr.Length - StderrTailChars);
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException
            or InvalidOperationException)
        {
        }
    }

    private void Kill() => TryRun(() => _process.Kill());

    private static void TryRun(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception
            or NotSupportedException)
        {
            // The process has already ended.
        }
    }
}
