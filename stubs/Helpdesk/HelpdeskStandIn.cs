/*
 * STAND-IN for the helpdesk's ticket service, for development and tests only. It listens on
 * loopback for the one call SelsaRel's bug report makes, POST <ApiAddress> with the ticket as JSON
 * (name, title, detail blocks, priority, type, optional email). A ticket with a title and a detail
 * array is stored as ticket-<id>.json in the tickets folder, numbered after the highest id already
 * there, and answered {"success":true,"id":<id>}; anything else is answered 400 with
 * {"success":false,"error":...}. Point SelsaRel at it with SELSAREL_HELPDESK_API=<ApiAddress>.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelsaRel.Stubs.Helpdesk;

/// <summary>The ticket service on http://127.0.0.1:&lt;port&gt;/api/tickets, filing tickets into a folder.</summary>
public sealed class HelpdeskStandIn : IDisposable
{
    private const string TicketPath = "/api/tickets";

    private readonly HttpListener _listener = new();
    private readonly Task _loop;
    private readonly object _filing = new();

    private HelpdeskStandIn(string folder, int port)
    {
        Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
        ApiAddress = new Uri($"http://127.0.0.1:{port}{TicketPath}");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/api/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>The address to give SELSAREL_HELPDESK_API.</summary>
    public Uri ApiAddress { get; }

    /// <summary>Where the tickets are filed, one ticket-&lt;id&gt;.json each.</summary>
    public string Folder { get; }

    /// <summary>Starts filing into <paramref name="folder"/> on the loopback port; 0 picks a free one.</summary>
    public static HelpdeskStandIn Start(string folder, int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new HelpdeskStandIn(folder, port);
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
                var (status, answer) = await AnswerAsync(context.Request);
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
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

    private async Task<(int Status, JsonObject Answer)> AnswerAsync(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath.TrimEnd('/') != TicketPath)
            return (404, Refusal("not found"));

        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        JsonObject ticket;
        try
        {
            ticket = JsonNode.Parse(body) as JsonObject ?? throw new JsonException("not an object");
        }
        catch (JsonException)
        {
            return (400, Refusal("the body is not a JSON object"));
        }

        if (ticket["title"]?.GetValueKind() != JsonValueKind.String || string.IsNullOrWhiteSpace((string?)ticket["title"]))
            return (400, Refusal("the ticket has no title"));
        if (ticket["detail"] is not JsonArray)
            return (400, Refusal("the ticket has no detail"));

        long id = Store(ticket);
        return (200, new JsonObject { ["success"] = true, ["id"] = id });
    }

    /// <summary>Stores the ticket under the next free number and returns that number.</summary>
    private long Store(JsonObject ticket)
    {
        lock (_filing)
        {
            long id = Directory.EnumerateFiles(Folder, "ticket-*.json")
                .Select(path => Path.GetFileNameWithoutExtension(path)["ticket-".Length..])
                .Select(number => long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            ticket["received"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(Folder, $"ticket-{id.ToString(CultureInfo.InvariantCulture)}.json"),
                ticket.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return id;
        }
    }

    private static JsonObject Refusal(string error) => new() { ["success"] = false, ["error"] = error };
}
