/*
 * Starts the update feed stand-in by hand: dotnet run --project stubs/UpdateFeed -- FOLDER [PORT].
 * It prints the address to put in SELSAREL_UPDATE_FEED and serves until Ctrl+C.
 */
using SelsaRel.Stubs.UpdateFeed;

if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: UpdateFeed FOLDER [PORT]   (serves FOLDER on http://127.0.0.1:PORT/)");
    return 2;
}
await using var server = await FeedServer.StartAsync(args[0], args.Length == 2 ? int.Parse(args[1]) : 0);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {server.Address} (set SELSAREL_UPDATE_FEED to it); Ctrl+C stops.");
await server.WaitForShutdownAsync();
return 0;
