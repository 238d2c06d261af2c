/*
 * Decides, once at start, which update service this copy gets. The public Create does the platform
 * work: it derives the channel, resolves the feed and builds the shared package verdict cache and
 * the Velopack engine. It then passes everything to the internal Create, which checks three guards
 * in a fixed order and either wraps the engine in UpdateService or disposes it and returns the
 * do-nothing service with the first reason that applied. Any exception along the way also ends in
 * the do-nothing service, so a broken update setup never stops the app starting.
 */
using Velopack;
using Velopack.Locators;

namespace SelsaRel.Updates;

/// <summary>
/// Builds the running copy's update service: Velopack's managed update path plus the
/// policy and install-folder guards around it.
/// </summary>
public static class UpdateServiceFactory {
	/// <summary>
	/// The real one, for the app to call once at start: the service over the installed copy,
	/// or a do-nothing service with the reason, whichever fits this computer.
	/// </summary>
	/// <remarks>
	/// Apart from missing arguments it doesn't throw: an update feature that would break the
	/// app fails quiet at start.
	/// </remarks>
	public static IUpdateService Create(IUpdateSettings settings, SynchronizationContext uiContext, string currentVersion, int majorVersion, string runtimeIdentifier, bool isDebugBuild) {
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentNullException.ThrowIfNull(uiContext);
		// A null version becomes empty, so the do-nothing service and the texts always get a
		// string.
		currentVersion ??= "";

		try {
			if (!OperatingSystem.IsWindows()) {
				// Off Windows the copy reports NotInstalled, which the texts word as a copy not
				// installed with its setup program.
				return new NullUpdateService(UpdateUnsupportedReason.NotInstalled, currentVersion);
			}
			var channel = UpdateConstants.Channel(runtimeIdentifier, majorVersion);
			var feed = ResolveFeed(Environment.GetEnvironmentVariable("SELSAREL_UPDATE_FEED"), channel, isDebugBuild);
			// The same cache instance goes to the engine and, through the lambda below, to
			// UpdateService, so both work from one set of verdicts.
			var packages = new PackageVerdictCache(PackageChecks.Create(isDebugBuild, Environment.GetEnvironmentVariable));
			return Create(
				VelopackUpdateEngine.Create(feed, channel, majorVersion, currentVersion, isDebugBuild, packages),
				new RegistryUpdatePolicy(),
				new InstallFolderProbe(),
				() => packages,
				new AppInstances(),
				TimeProvider.System,
				settings,
				uiContext,
				currentVersion,
				majorVersion);
		} catch (Exception ex) {
			UpdateLog.Error("Updates are off: the update service couldn't be set up", ex);
			return new NullUpdateService(UpdateUnsupportedReason.NotInstalled, currentVersion);
		}
	}

	/// <summary>
	/// Internal and test-facing (the flow is tested with fakes): the update service over the
	/// engine, or a do-nothing service for the first reason that applies: not installed,
	/// policy, then install folder.
	/// </summary>
	internal static IUpdateService Create(IUpdateEngine engine, IUpdatePolicy policy, IInstallFolderProbe folder, Func<IPackageSignatureCheck> packageCheck, IAppInstances instances, TimeProvider time, IUpdateSettings settings, SynchronizationContext uiContext, string currentVersion, int majorVersion) {
		UpdateUnsupportedReason reason;
		if (!engine.IsInstalled) {
			reason = UpdateUnsupportedReason.NotInstalled;
			UpdateLog.Info("Updates are off: this copy wasn't installed by Setup.exe (a developer build or a copied folder).");
		} else if (policy.UpdatesDisabled) {
			reason = UpdateUnsupportedReason.ManagedByPolicy;
			UpdateLog.Info("Updates are off: they are managed by IT (the DisableUpdates policy).");
		} else if (engine.InstallRoot is not { } root || !folder.IsWritable(root)) {
			// Reached when the engine has no install root or the probe finds the root not
			// writable; a null root shows as nothing in the log line.
			reason = UpdateUnsupportedReason.InstallFolderReadOnly;
			UpdateLog.Info("Updates are off: this user can't write to the install folder (" + engine.InstallRoot + ").");
		} else {
			return new UpdateService(engine, settings, uiContext, currentVersion, majorVersion, packageCheck(), instances, time);
		}

		// Only refused copies get here. The engine the do-nothing service won't use is disposed.
		// The success path returns above with the engine still undisposed.
		engine.Dispose();
		return new NullUpdateService(reason, currentVersion);
	}

	/// <summary>
	/// The feed with SELSAREL_UPDATE_FEED's override applied, with {channel} filled in and a
	/// missing trailing slash added: https anywhere, plain http on this computer (or anywhere
	/// in a debug build), else the standard feed with a note for the record.
	/// </summary>
	internal static Uri ResolveFeed(string? overrideValue, string channel, bool isDebugBuild) {
		if (!string.IsNullOrWhiteSpace(overrideValue)) {
			// The {channel} token is matched ignoring case, and surrounding blanks are trimmed
			// before parsing.
			var feed = overrideValue.Trim().Replace("{channel}", channel, StringComparison.OrdinalIgnoreCase);
			if (!feed.EndsWith('/')) {
				feed += "/";
			}
			if (Uri.TryCreate(feed, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http") {
				// In a release build, https is accepted for any host, but plain http only for a
				// loopback host such as localhost. A debug build accepts either scheme for any
				// host. A rejected override falls through to the standard feed rather than
				// failing.
				if (isDebugBuild || uri.Scheme == "https" || uri.IsLoopback) {
					UpdateLog.Info("SELSAREL_UPDATE_FEED points the update check at " + uri + ".");
					return uri;
				}
				UpdateLog.Warn("SELSAREL_UPDATE_FEED is plain http to another computer (\"" + overrideValue + "\"), which a release build doesn't accept (https, or http on this computer only); the standard feed is used.");
			} else {
				UpdateLog.Warn("SELSAREL_UPDATE_FEED isn't an http(s) address (\"" + overrideValue + "\"); the standard feed is used.");
			}
		}
		return UpdateConstants.DefaultFeed(channel);
	}
}
