/*
 * Drives the update service end to end. A feed signed with a key outside the ring is refused; once
 * it is re-signed with the test key, the service offers it, downloads it and stages it in the test
 * install's packages folder. The state changes are recorded through PropertyChanged along the way.
 * Off Windows, the factory returns a service that reports itself unsupported.
 */
using System.ComponentModel;
using SelsaRel.Updates;

namespace SelsaRel.Tests.Updates;

public class UpdateServiceTests
{
    [Fact]
    public async Task The_service_reports_a_refused_feed_then_checks_downloads_and_stages_the_update()
    {
        await using var feed = await TestFeed.StartAsync();
        var package = feed.Package("4.4.0");
        // A fresh key that isn't in the ring, so the check fails and LastError is FeedNotSigned.
        feed.Publish(10, [package], key: System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256));
        var packages = new PackageVerdictCache(new ValidPackages());
        using var service = UpdateServiceFactory.Create(feed.CreateEngine(packages), new NoPolicy(), new InstallFolderProbe(),
            () => packages, new AppInstances(), TimeProvider.System, new MemoryUpdateSettings(), new InlineContext(), "4.3.1", 4);
        var states = new List<UpdateState>();
        // The lock guards the list because InlineContext runs posted callbacks on whichever thread
        // posts them.
        service.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IUpdateService.State)) lock (states) states.Add(service.State); };

        Assert.Equal(UpdateCheckOutcome.Refused, await service.CheckNowAsync(manual: true));
        Assert.Equal(UpdateErrors.FeedNotSigned, service.LastError);
        // Re-signed with the ring's key, and at sequence 11, which is above the refused 10.
        feed.Publish(11, [package]);
        Assert.Equal(UpdateCheckOutcome.Available, await service.CheckNowAsync(manual: true));
        Assert.Equal("4.4.0", service.Offer?.Version);
        Assert.True(await service.DownloadAsync());

        // The refused check goes from Checking back to Idle; only the second check moves on to
        // Available, Downloading and Ready.
        Assert.Equal([UpdateState.Checking, UpdateState.Idle, UpdateState.Checking, UpdateState.Available, UpdateState.Downloading, UpdateState.Ready], states);
        Assert.True(File.Exists(Path.Combine(feed.PackagesDir, "Bayberry.SelsaRel-4.4.0-win-x64-v4-full.nupkg")));
    }

    [Fact]
    public async Task Off_Windows_the_factory_answers_with_the_unsupported_service()
    {
        // Returns early on Windows, so there the test passes without checking anything.
        if (OperatingSystem.IsWindows()) return;

        using var service = UpdateServiceFactory.Create(new MemoryUpdateSettings(), new InlineContext(), "4.3.1.0", 4, "win-x64", isDebugBuild: false);

        Assert.Equal((UpdateState.Unsupported, UpdateUnsupportedReason.NotInstalled), (service.State, service.UnsupportedReason));
        Assert.Equal(UpdateCheckOutcome.Unsupported, await service.CheckNowAsync(manual: true));
    }

    private sealed class NoPolicy : IUpdatePolicy
    {
        public bool UpdatesDisabled => false;
    }

    /// <summary>Runs what the service posts to the UI at once, on the posting thread.</summary>
    private sealed class InlineContext : SynchronizationContext
    {
        /// <summary>
        /// Calls the callback at once instead of queuing it, so state changes are seen before each
        /// awaited call returns.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }
}
