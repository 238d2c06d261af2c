/*
 * STAND-IN for the SelsaRel licence service (development and tests only): starts the refusing
 * loopback server until Ctrl+C. Port: the first argument, else SELSAREL_LICENCE_STUB_PORT, else 5117.
 */
using SelsaRel.Stubs.LicenceServer;

var portText = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("SELSAREL_LICENCE_STUB_PORT");
var port = int.TryParse(portText, out var given) ? given : 5117;

using var server = LicenceServerStandIn.Start(port);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"Licence server stand-in (refuses every call) on {server.ApiBase}");
Console.WriteLine($"Point SelsaRel at it: SELSAREL_LICENSE_API={server.ApiBase}");
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { /* Ctrl+C */ }
