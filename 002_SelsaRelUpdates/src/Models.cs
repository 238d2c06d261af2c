namespace SelsaRel.Updates;

/// <summary>The visible state of the update manager.</summary>
public enum UpdateState
{
    /// <summary>No provider is active for this installation.</summary>
    Unsupported,

    /// <summary>Nothing pending; ready to check.</summary>
    Idle,

    /// <summary>A check is in flight.</summary>
    Checking,

    /// <summary>A newer version is advertised but not downloaded.</summary>
    Available,

    /// <summary>Downloading; <see cref="IUpdateService.DownloadPercent"/> says how far.</summary>
    Downloading,

    /// <summary>Downloaded and staged; applying means restart.</summary>
    Ready
}

/// <summary>Why the panel is showing <see cref="UpdateState.Unsupported"/> instead of something more useful.</summary>
public enum UpdateUnsupportedReason
{
    /// <summary>No reason to report (the usual state).</summary>
    None,

    /// <summary>The update engine doesn't consider this package manageable.</summary>
    NotInstalled,

    /// <summary>Updates are off by policy; support links and copy-all stay available.</summary>
    ManagedByPolicy,

    /// <summary>The install folder can't be written (read-only, policy, etc.).</summary>
    InstallFolderReadOnly,
}

/// <summary>A toast the lifecycle raises; sets no UI itself.</summary>
/// <remarks>The service knows nothing of toasts; the app subscribes and turns each of these into one.</remarks>
public enum UpdateToastKind
{
    /// <summary>An update is available (shown once per version).</summary>
    Available,

    /// <summary>An update is ready to restart into (shown once per version).</summary>
    Ready,

    /// <summary>The download failed or couldn't start.</summary>
    DownloadFailed,

    /// <summary>No update engine available to install from.</summary>
    NotInstalled
}

/// <summary>What an update notice is about.</summary>
public enum UpdateNoticeKind
{
    /// <summary>An update is available.</summary>
    Available,

    /// <summary>An update is ready to restart into.</summary>
    Ready
}
