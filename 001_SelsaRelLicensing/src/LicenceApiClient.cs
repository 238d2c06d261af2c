/*
 * The licence service's three calls, each a JSON POST under the service's base address: activate
 * (a key and this computer), refresh and deactivate (the stored token). A success answers
 * {"token": ...}; a refusal answers {"error": code, "message": text, "machines": [{"name", "lastSeen"}]}.
 * Every outcome comes back as a LicenceApiResult: a request that never got an answer is the error
 * code "network", and an answer that can't be read is "server". A refusal always carries a machine
 * list, empty when the service names none.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SelsaRel.Licensing;

internal sealed class LicenceApiClient
{
    /// <summary>How long one call may take, connecting included.</summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly Uri _apiBase;
    private readonly string _appVersion;

    public LicenceApiClient(HttpClient http, Uri apiBase, string appVersion)
    {
        _http = http;
        _apiBase = apiBase;
        _appVersion = appVersion;
    }

    public Task<LicenceApiResult> ActivateAsync(string normalizedKey, IMachineIdentity machine, CancellationToken cancellationToken) =>
        PostAsync("activate", new Dictionary<string, string>
        {
            ["key"] = normalizedKey,
            ["machineId"] = machine.MachineId,
            ["machineName"] = machine.MachineName,
            ["appVersion"] = _appVersion,
        }, cancellationToken);

    public Task<LicenceApiResult> RefreshAsync(string token, CancellationToken cancellationToken) =>
        PostAsync("refresh", new Dictionary<string, string> { ["token"] = token, ["appVersion"] = _appVersion }, cancellationToken);

    public Task<LicenceApiResult> DeactivateAsync(string token, CancellationToken cancellationToken) =>
        PostAsync("deactivate", new Dictionary<string, string> { ["token"] = token }, cancellationToken);

    private async Task<LicenceApiResult> PostAsync(string call, Dictionary<string, string> body, CancellationToken cancellationToken)
    {
        bool success;
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_apiBase.AbsoluteUri.TrimEnd('/') + "/" + call))
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.UserAgent.TryParseAdd("SelsaRel/" + _appVersion);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            success = response.IsSuccessStatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A timeout surfaces as a cancellation the caller didn't ask for.
            return new LicenceApiResult(false, null, "network", "Couldn't reach the licence service: " + exception.Message, []);
        }

        return Read(success, text);
    }

    private static LicenceApiResult Read(bool success, string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (success && String(root, "token") is { Length: > 0 } token)
                {
                    return new LicenceApiResult(true, token, null, null, null);
                }

                if (!success && String(root, "error") is { Length: > 0 } code)
                {
                    return new LicenceApiResult(false, null, code, String(root, "message") ?? "The licence service refused the request (" + code + ").", Machines(root));
                }
            }
        }
        catch (JsonException)
        {
            // Falls through to the unreadable answer below.
        }

        return new LicenceApiResult(false, null, "server", "The licence service gave an answer SelsaRel couldn't read. Try again later.", []);
    }

    /// <summary>The computers a refusal lists; empty when it lists none.</summary>
    private static List<ActivatedMachine> Machines(JsonElement root)
    {
        if (!root.TryGetProperty("machines", out var machines) || machines.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return machines.EnumerateArray()
            .Where(machine => machine.ValueKind == JsonValueKind.Object)
            .Select(machine => new ActivatedMachine(
                String(machine, "name") ?? "",
                String(machine, "lastSeen") is { } seen && DateTimeOffset.TryParse(seen, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var lastSeen) ? lastSeen : null))
            .ToList();
    }

    private static string? String(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
