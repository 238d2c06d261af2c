/*
 * Stand-in for SelsaRel's update feed server, which is a plain static HTTP folder: it serves the
 * files of one local folder (releases.{channel}.json, its .sig and the packages) over plain HTTP
 * on the loopback address and answers 404 for anything that isn't there. Every file goes out as
 * it lies on disk, with no caching; the update service finds it through SELSAREL_UPDATE_FEED.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace SelsaRel.Stubs.UpdateFeed;

/// <summary>
/// A folder of feed files served over HTTP on 127.0.0.1, started in-process (tests) or by
/// <c>Program</c> (by hand).
/// </summary>
public sealed class FeedServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private FeedServer(WebApplication app, Uri address)
    {
        _app = app;
        Address = address;
    }

    /// <summary>The feed's root, with a trailing slash, e.g. http://127.0.0.1:5123/.</summary>
    public Uri Address { get; }

    /// <summary>Serves <paramref name="folder"/> on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<FeedServer> StartAsync(string folder, int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".sig"] = "application/json";
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ContentTypeProvider = types,
            // Packages (.nupkg) have no registered type; they go out as plain bytes.
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
            OnPrepareResponse = context => context.Context.Response.Headers.CacheControl = "no-store",
        });
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new FeedServer(app, new Uri(bound.TrimEnd('/') + "/"));
    }

    /// <summary>Runs until the process is asked to stop (Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
