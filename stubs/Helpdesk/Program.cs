/*
 * STAND-IN for the helpdesk's ticket service (development and tests only): files bug reports into
 * a folder until Ctrl+C. dotnet run --project stubs/Helpdesk -- [FOLDER] [PORT]; the folder
 * defaults to ./helpdesk-tickets and the port to SELSAREL_HELPDESK_STUB_PORT, else 5119.
 */
using SelsaRel.Stubs.Helpdesk;

var folder = args.Length > 0 ? args[0] : "helpdesk-tickets";
var portText = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SELSAREL_HELPDESK_STUB_PORT");
var port = int.TryParse(portText, out var given) ? given : 5119;

using var server = HelpdeskStandIn.Start(folder, port);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"Helpdesk stand-in filing tickets into {server.Folder} at {server.ApiAddress}");
Console.WriteLine($"Point SelsaRel at it: SELSAREL_HELPDESK_API={server.ApiAddress}");
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { /* Ctrl+C */ }
