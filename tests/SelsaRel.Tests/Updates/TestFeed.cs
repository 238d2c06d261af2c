/*
 * A signed test feed for the update tests: a development key pair made at test time, a feed
 * folder served by the update feed stand-in on loopback, a release package built on the spot and a
 * test install folder that Velopack's TestVelopackLocator points at.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SelsaRel.Stubs.UpdateFeed;
using SelsaRel.Updates;
using Velopack.Locators;

namespace SelsaRel.Tests.Updates;

internal sealed class TestFeed : IAsyncDisposable
{
    public const string Channel = "win-x64-v4";
    public const string FeedName = "releases." + Channel + ".json";
    public const string KeyId = "feed-dev-test";

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("selsarel-updates-");
    private FeedServer _server = null!;

    public static async Task<TestFeed> StartAsync()
    {
        var feed = new TestFeed();
        Directory.CreateDirectory(feed.FeedFolder);
        Directory.CreateDirectory(feed.PackagesDir);
        feed._server = await FeedServer.StartAsync(feed.FeedFolder);
        return feed;
    }

    public string FeedFolder => Path.Combine(_root.FullName, "feed");
    public string PackagesDir => Path.Combine(_root.FullName, "install", "packages");
    public Uri Address => _server.Address;

    /// <summary>The test ring: the development key made for this feed, and nothing else.</summary>
    public FeedKeyRing Ring => FeedKeyRing.FromPem((KeyId, _key.ExportSubjectPublicKeyInfoPem()));

    /// <summary>A debug build's verifier over the test ring.</summary>
    public FeedSignatureVerifier Verifier => new(Ring, Channel, allowDevelopmentKeys: true);

    /// <summary>Builds the package of a version, puts it in the feed folder and returns its feed entry.</summary>
    public object Package(string version, string channel = Channel)
    {
        var name = $"{UpdateSettings.AppId}-{version}-{channel}-full.nupkg";
        var path = Path.Combine(FeedFolder, name);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using var nuspec = new StreamWriter(zip.CreateEntry(UpdateSettings.AppId + ".nuspec").Open());
            nuspec.Write($"<?xml version=\"1.0\"?><package><metadata><id>{UpdateSettings.AppId}</id><version>{version}</version><channel>{channel}</channel><authors>test</authors><description>test</description></metadata></package>");
        }
        var bytes = File.ReadAllBytes(path);
        return new
        {
            PackageId = UpdateSettings.AppId, Version = version, Type = "Full", FileName = name,
            SHA1 = Convert.ToHexString(SHA1.HashData(bytes)), SHA256 = Convert.ToHexString(SHA256.HashData(bytes)),
            Size = (long)bytes.Length, NotesMarkdown = "Notes for " + version,
        };
    }

    /// <summary>Writes the feed and its signature; <paramref name="key"/> and the other values default to a good signature.</summary>
    public byte[] Publish(long sequence, object[] assets, string channel = Channel, string keyId = KeyId, ECDsa? key = null)
    {
        var feed = JsonSerializer.SerializeToUtf8Bytes(new { Assets = assets });
        File.WriteAllBytes(Path.Combine(FeedFolder, FeedName), feed);
        File.WriteAllText(Path.Combine(FeedFolder, FeedName + FeedSignature.FileSuffix),
            FeedSignature.Create(feed, keyId, key ?? _key, channel, sequence));
        return feed;
    }

    /// <summary>The Velopack engine over a test install of 4.3.1 that this feed updates.</summary>
    public VelopackUpdateEngine CreateEngine(PackageVerdictCache packages)
    {
        var install = Path.GetDirectoryName(PackagesDir)!;
        var locator = new TestVelopackLocator(UpdateSettings.AppId, "4.3.1", PackagesDir, Path.Combine(install, "current"),
            install, updateExe: null, channel: Channel);
        return VelopackUpdateEngine.Create(Address, Channel, 4, "4.3.1", isDebugBuild: true, packages, Verifier, locator);
    }

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        _key.Dispose();
        try { _root.Delete(recursive: true); } catch (IOException) { }
    }
}

/// <summary>The update bookkeeping kept in memory.</summary>
internal sealed class MemoryUpdateSettings : IUpdateSettings
{
    public bool AutoCheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public string? LastNotifiedUpdateVersion { get; set; }
    public void Save() { }
}
