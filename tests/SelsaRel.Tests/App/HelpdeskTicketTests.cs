/*
 * Files a bug report over HTTP against a HelpdeskStandIn running in a temporary folder. The body
 * comes from HelpdeskTicket.BuildRequestJson and the reply is read with TryReadTicketId. Each
 * accepted ticket is written as ticket-N.json in that folder, and the test parses that file to
 * check what was filed.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SelsaRel.App.Services;
using SelsaRel.Stubs.Helpdesk;

namespace SelsaRel.Tests.App;

/// <summary>A bug report filed the way the app's bug report service posts it, against the helpdesk stand-in.</summary>
public sealed class HelpdeskTicketTests
{
    [Fact]
    public async Task ReportIsFiledAndItsTicketIdReadBack()
    {
        var folder = Directory.CreateTempSubdirectory("selsarel-helpdesk-").FullName;
        try
        {
            // The test posts to the service's ApiAddress rather than to a fixed address.
            using var helpdesk = HelpdeskStandIn.Start(folder, 0);
            using var http = new HttpClient();
            var draft = new BugReportDraft("Export stops", "It stopped at 40 %.\n\nNo message.", "", "", IncludeDiagnostics: false);

            // Returns the ticket id when the reply parses as one and null otherwise, so a refused
            // body and a reply with no id look the same to the caller.
            async Task<string?> PostAsync(string json)
            {
                using var response = await http.PostAsync(helpdesk.ApiAddress, new StringContent(json, Encoding.UTF8, "application/json"));
                return HelpdeskTicket.TryReadTicketId(await response.Content.ReadAsStringAsync(), out var id) ? id : null;
            }

            // The first ticket filed into an empty folder gets id 1, and that id names the file
            // read below.
            Assert.Equal("1", await PostAsync(HelpdeskTicket.BuildRequestJson(draft, null)));
            // A body the helpdesk refuses reads as no ticket.
            Assert.Null(await PostAsync("{\"name\":\"x\"}"));

            // The filed ticket keeps the draft's title, holds four detail entries, and has no
            // email property for this draft.
            using var filed = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "ticket-1.json")));
            Assert.Equal("Export stops", filed.RootElement.GetProperty("title").GetString());
            Assert.Equal(4, filed.RootElement.GetProperty("detail").GetArrayLength());
            Assert.False(filed.RootElement.TryGetProperty("email", out _));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
