// Stand-in video server (for the maker's TelreRex video server, a separate host not to be had). Written from the back
// end's callers of the video-server SDK (006 ConnectedUsersWatcher.cs, UserActionsWatcher.cs, UserIdsMatches.cs,
// ChannelSettingsReaderWriter.cs, VideoServersStateWatcher.cs, VideoTitlesCache.cs) and its stand-in
// (stubs/TelreRex.VideoServer, protocol in Networking/Wire.cs). It dials in to the back end's listener with an id
// (22 hex), a title and N channels from its arguments, accepts only its own password, keeps the settings applied to
// its channels and their enabled state, reports its connected users, and on typed commands (stdin, one per line)
// sends user actions and log messages, removes an archive range, and drops its connection and dials in again.
// Usage and commands: StandInOptions.Usage (--help).
using VideoServerStandIn;

StandInOptions options;
try
{
    options = StandInOptions.Parse(args);
}
catch (ArgumentException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 2;
}

if (options.Help)
{
    Console.WriteLine(StandInOptions.Usage);
    return 0;
}

var server = new StandInServer(options);
StandInServer.Print($"video server stand-in {options.Id} \"{options.Title}\", {options.Channels} channels, " +
                    $"listener {options.Host}:{options.Port}");
StandInServer.Print($"public key {server.PublicKeyBase64}");

Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    server.Quit();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Quit();

var commands = new Commands(server, options);
var running = server.RunAsync();

_ = Task.Run(() =>
{
    while (Console.In.ReadLine() is { } line)
    {
        if (!commands.Run(line))
        {
            server.Quit();
            return;
        }
    }
    // stdin ended: keep serving until quit, Ctrl+C or SIGTERM
});

await running;
StandInServer.Print("stopped");
return 0;
