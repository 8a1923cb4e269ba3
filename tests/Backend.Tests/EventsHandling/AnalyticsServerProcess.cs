/*
 * Runs the analytics server as a child process on a free loopback port and talks to it through its
 * standard input and output. The constructor picks the port and starts the process with the id,
 * password, name and channels it must report. It then collects every output line into a locked
 * list and blocks until a READY line appears. WaitFor and Command consume that list in order
 * through a cursor, so each line is matched at most once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using TelreRex.Enterprise.Domain.Shared;

namespace Backend.Tests.EventsHandling;

/// <summary>
/// The stand-in analytics server (stubs/AnalyticsServerStandIn, built by this project) as a process on a free port of 127.0.0.1:
/// commands to its stdin, its stdout lines read in order.
/// </summary>
internal sealed class AnalyticsServerProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    /// <summary>
    /// Index of the first line not yet consumed; WaitFor never matches the lines before it again.
    /// </summary>
    private int _read;

    public AnalyticsServerId Id { get; } = new(Guid.NewGuid());

    public ServerAddress Address { get; }

    public AnalyticsServerProcess(string password, string channelIndexes)
    {
        // Port 0 makes the OS choose a free port; its number is read and the listener stopped, so
        // the process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Address = new(new Uri($"http://127.0.0.1:{port}/"));

        // The process's path comes from an assembly metadata entry with that key; Single throws if
        // the entry is missing or repeated.
        var standIn = typeof(AnalyticsServerProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AnalyticsServerStandIn").Value!;
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise dotnet is
        // found on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { standIn, "--port", $"{port}", "--password", password, "--id", $"{Id.InternalId}", "--name", "Hall analytics",
                "--channel-indexes", channelIndexes, "--keep-alive", "1" },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        _process = Process.Start(start)!;
        // Output lines arrive on another thread, so the list is locked; the null Data that ends
        // the output is skipped.
        _process.OutputDataReceived += (_, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        // Blocks the constructor until the process reports READY, or throws after 20 s.
        WaitFor("READY").GetAwaiter().GetResult();
    }

    /// <summary>The next stdout line (after those already read) starting with <paramref name="start"/>.</summary>
    public async Task<string> WaitFor(string start, int seconds = 20)
    {
        // Polls every 50 ms until the deadline, searching from the cursor for the first line with
        // the prefix and moving the cursor past it; after the deadline it throws with every line
        // seen so far.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(50))
        {
            lock (_lines)
            {
                var i = _lines.FindIndex(_read, l => l.StartsWith(start));
                if (i >= 0)
                {
                    _read = i + 1;
                    return _lines[i];
                }
            }
        }

        throw new TimeoutException($"no '{start}' from the stand-in analytics server: {string.Join(" | ", _lines)}");
    }

    public Task<string> Command(string command, string answer)
    {
        // Writes one command line to the process, then waits for the next line starting with the
        // expected answer.
        _process.StandardInput.WriteLine(command);
        return WaitFor(answer);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}
