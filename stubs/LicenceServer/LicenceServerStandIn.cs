/*
 * STAND-IN for the SelsaRel licence service, for development and tests only. It listens on
 * loopback and answers the three calls the licence client makes (POST <base>/activate, /refresh,
 * /deactivate) in the service's JSON shape, and it ALWAYS refuses: it holds no keys and no seats,
 * so an activation is answered "invalid_key" and a refresh or deactivation "not_activated". It
 * never issues a licence token. Point a LicenceManager at it with SELSAREL_LICENSE_API=<ApiBase>.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SelsaRel.Stubs.LicenceServer;

/// <summary>The refusing licence service on http://127.0.0.1:&lt;port&gt;/api/license/v1.</summary>
public sealed class LicenceServerStandIn : IDisposable
{
    private const string BasePath = "/api/license/v1/";

    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    private LicenceServerStandIn(int port)
    {
        ApiBase = new Uri($"http://127.0.0.1:{port}{BasePath}");
        _listener.Prefixes.Add(ApiBase.AbsoluteUri);
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>The address to give SELSAREL_LICENSE_API.</summary>
    public Uri ApiBase { get; }

    /// <summary>Starts listening on the loopback port; 0 picks a free one.</summary>
    public static LicenceServerStandIn Start(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new LicenceServerStandIn(port);
    }

    public void Dispose()
    {
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { /* the loop ends with the listener */ }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            try
            {
                var (status, answer) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException)
            {
                // The caller went away; serve the next request.
            }
        }
    }

    /// <summary>The refusal for one request, from its path and JSON body.</summary>
    private static (int Status, Dictionary<string, string> Body) Answer(HttpListenerRequest request)
    {
        var call = request.Url!.AbsolutePath[BasePath.Length..].Trim('/');
        if (call is not ("activate" or "refresh" or "deactivate"))
        {
            return (404, Refusal("not_found", $"The licence service has no call named \"{call}\"."));
        }

        if (request.HttpMethod != "POST")
        {
            return (405, Refusal("method_not_allowed", "The licence service takes POST requests only."));
        }

        string? Field(JsonElement body, string name) =>
            body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        JsonDocument document;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            document = JsonDocument.Parse(reader.ReadToEnd());
        }
        catch (JsonException)
        {
            return (400, Refusal("bad_request", "The request isn't JSON."));
        }

        using var _ = document;
        var body = document.RootElement;
        if (body.ValueKind != JsonValueKind.Object)
        {
            return (400, Refusal("bad_request", "The request isn't a JSON object."));
        }

        if (call == "activate")
        {
            // No key is known here, so every key is an unknown one.
            return Field(body, "key") is { Length: >= 4 } key
                ? (404, Refusal("invalid_key", $"The licence service doesn't know the key ending {key[^4..]}. Check the key and try again."))
                : (400, Refusal("bad_request", "The request names no key."));
        }

        // No computer is activated here, so no token names a seat.
        return Field(body, "token") is { Length: > 0 }
            ? (404, Refusal("not_activated", "This computer isn't activated with that licence."))
            : (400, Refusal("bad_request", "The request carries no licence token."));
    }

    private static Dictionary<string, string> Refusal(string error, string message) =>
        new() { ["error"] = error, ["message"] = message };
}
