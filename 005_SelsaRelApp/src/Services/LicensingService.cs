/*
 * Builds the application's licence manager from the assembly's version, a per-user file store and
 * a Windows seat identity, then mirrors the manager's status into an observable Status that the
 * window binds. Every display property reads Status, so each change of Status also notifies all of
 * them. Status changes from the manager can arrive on any thread. They are folded into at most one
 * queued dispatcher pass, which reads the manager's current status and hands it to Accept. Accept
 * ignores equal statuses and anything after disposal, clears the lock acknowledgement once
 * unlocked, and raises StatusChanged.
 */
using System;
using System.Threading;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;

using SelsaRel.Core;
using SelsaRel.Licensing;

namespace SelsaRel.App.Services;

/// <summary>
///   Owns the application's <see cref="LicenceManager"/>: builds it with the production server, the
///   per-user storage, and the WINDOWS seat identity, and keeps its <see cref="LicenceStatus"/> routed
///   back onto the dispatcher, where the window binds it.
/// </summary>
public sealed partial class LicensingService : ObservableObject, IDisposable
{
    /// <summary>
    /// Queued status passes run on this dispatcher.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Set to 1 while a dispatcher pass is queued and 0 otherwise. It is an int so
    /// Interlocked.Exchange can test and set it from any thread.
    /// </summary>
    private int _applyQueued;
    private bool _backgroundChecksStarted;
    private bool _disposed;

    /// <summary>
    /// Assigned only by the constructor and Accept. Each new value also raises change notifications
    /// for every listed property, since they are all computed from Status.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocked), nameof(ShowTag), nameof(TagText), nameof(TagIsWarn),
                              nameof(TagTooltip), nameof(LicenceLine), nameof(EditionSummary), nameof(TitleSuffix))]
    public partial LicenceStatus Status { get; private set; }

    private LicensingService(Dispatcher dispatcher, AppVersionInfo version, LicenceManager manager, IMachineIdentity machine)
    {
        _dispatcher = dispatcher;
        Version = version;
        Manager = manager;
        MachineName = machine.MachineName;
        // Only the Windows identity carries the multi-session flag; any other identity reports
        // false.
        IsMultiSessionHost = machine is WindowsMachineIdentity identity && identity.IsMultiSessionHost;
        // Assigned directly rather than through Accept, so the first status raises no
        // StatusChanged. The handler is attached only after this.
        Status = manager.Evaluate();
        manager.StatusChanged += OnManagerStatusChanged;
    }

    /// <summary>The edition, version and build, for About and Report.</summary>
    public AppVersionInfo Version { get; }

    public LicenceManager Manager { get; }

    public string MachineName { get; }

    /// <summary>
    ///   <c>true</c> when this is a multi-session host (an RDS / Azure Virtual Desktop farm):
    ///   the seat is charged per Windows user there, so several people on one host each need their own.
    /// </summary>
    public bool IsMultiSessionHost { get; }

    /// <summary>
    /// Accept resets this to false whenever it applies a status that is not locked, so it only
    /// keeps its value while the licence stays locked.
    /// </summary>
    public bool LockAcknowledged { get; set; }

    public bool IsLocked => Status.IsLocked;

    /// <summary>
    /// True only for a trial, or for an active licence whose renewal is due, because TagText is
    /// empty in every other case.
    /// </summary>
    public bool ShowTag => TagText.Length > 0;

    public string TagText => Status switch
    {
        { State: LicenceState.TrialActive } trial => LicenceText.TrialTag(trial.DaysLeft),
        { State: LicenceState.ProActive, RenewalDue: true } active => LicenceText.RenewalTag(active),
        _ => "",
    };

    /// <summary>
    /// A trial with 3 days left shows a tag without the warning style; at 2 days or fewer it warns.
    /// A due renewal always warns.
    /// </summary>
    public bool TagIsWarn =>
        Status is { State: LicenceState.TrialActive, DaysLeft: <= 2 }
        || Status is { State: LicenceState.ProActive, RenewalDue: true };

    public string TagTooltip => Status.Message + " Click to open the licence window.";

    public string TitleSuffix => LicenceText.TitleSuffix(Status);

    public string LicenceLine => LicenceText.Line(Status);

    public string EditionSummary => LicenceText.EditionSummary(Status);

    /// <summary>Raised (on the dispatcher) whenever the status changes.</summary>
    public event EventHandler<LicenceStatus>? StatusChanged;

    /// <summary>
    /// Builds the whole licensing stack. The manager belongs to the returned service, which
    /// disposes it in Dispose.
    /// </summary>
    public static LicensingService Create(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);

        AppVersionInfo version = AppVersionInfo.FromAssembly(typeof(App).Assembly);
        // The same folder backs both the licence store and the machine identity.
        string folder = FileLicenceStore.DefaultFolder;
        WindowsMachineIdentity machine = new(folder);

        LogSeatKind(machine);

        LicenceManager manager = new(new LicenceManagerOptions(
            version.Version, version.Major, new FileLicenceStore(folder), machine, LicenceManager.DefaultApiBase,
            () => DateTimeOffset.Now, null));

        // If the constructor throws, for example in the first Evaluate, the manager is disposed
        // here, since nothing else holds it yet.
        try
        {
            return new(dispatcher, version, manager, machine);
        }
        catch
        {
            manager.Dispose();
            throw;
        }
    }

    /// <summary>
    ///   Logs what the seat is going to be, since "licence seat already in use" is confusing without this.
    ///   On a host, the per-user decision is the whole point of the identity, so it is logged either way.
    /// </summary>
    private static void LogSeatKind(WindowsMachineIdentity machine)
    {
        // A per-user seat is logged as information, and a multi-session host without a per-user id
        // as a warning. An ordinary machine logs nothing.
        if (machine.IsPerUser)
        {
            AppLog.Info($"Licence: a multi-session host, so this user has a seat of their own ({machine.MachineId}, " +
                        $"\"{machine.MachineName}\").");
        }
        else if (machine.IsMultiSessionHost)
        {
            AppLog.Warn("Licence: a multi-session host, but the Windows user's SID couldn't be read, so the " +
                        $"machine id is the computer's ({machine.MachineId}) and everyone here shares its seat.");
        }
    }

    /// <summary>Asks the manager to settle the licence state and returns the resulting status.</summary>
    public LicenceStatus Evaluate()
    {
        // When the manager's answer equals the current status, Accept changes nothing and the
        // existing Status is returned.
        Accept(Manager.Evaluate());
        return Status;
    }

    /// <summary>
    ///   Applies a status, resets the lock acknowledgement once the licence is no longer locked,
    ///   and raises <see cref="StatusChanged"/>.
    /// </summary>
    public void Accept(LicenceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // An equal status is dropped, so repeats raise no notifications and no StatusChanged.
        if (_disposed || Equals(status, Status))
        {
            return;
        }

        // The property notifications fire here, before StatusChanged is raised below.
        Status = status;

        if (!status.IsLocked)
        {
            LockAcknowledged = false;
        }

        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    ///   Starts the liveness check-ins. The window calls this once it is up, so no worker queries the
    ///   server while the process is still loading.
    /// </summary>
    public void StartBackgroundChecks()
    {
        // Later calls do nothing. The flag is set before starting, so a start that throws is
        // logged once and not retried.
        if (_backgroundChecksStarted || _disposed)
        {
            return;
        }

        _backgroundChecksStarted = true;

        try
        {
            Manager.StartBackgroundChecks();
        }
        catch (Exception ex)
        {
            AppLog.Error("Starting the licence check-ins failed", ex);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unhooked before the manager is disposed, so status changes raised during its disposal
        // queue no further pass.
        Manager.StatusChanged -= OnManagerStatusChanged;

        try
        {
            Manager.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Disposing the licence manager failed", ex);
        }
    }

    private void OnManagerStatusChanged(object? sender, LicenceStatus status)
    {
        // A burst of status changes must not each queue a dispatcher pass of their own. Coalescing
        // also means the latest status is what is applied.
        if (Interlocked.Exchange(ref _applyQueued, 1) == 1)
        {
            return;
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            // The flag is cleared before the status is read. A change arriving after the read
            // therefore queues a fresh pass instead of being lost.
            Interlocked.Exchange(ref _applyQueued, 0);

            if (_disposed)
            {
                return;
            }

            try
            {
                // This reads the manager's current status rather than the event argument, so the
                // events skipped by coalescing lose nothing.
                Accept(Manager.Status);
            }
            catch (Exception ex)
            {
                AppLog.Error("Reading the licence status failed", ex);
            }
        });
    }
}
