/*
 * Runs a separate video server program as a child process that connects to the host's listener. It
 * feeds the program commands on standard input, collects its output lines, and provides a polling
 * helper that the tests share for waiting on background changes.
 */
using System.Diagnostics;
using Xunit;

namespace Backend.Tests.Servers;

/// <summary>
/// The stand-in video server (stubs/VideoServerStandIn, built with the tests) run as a process dialling in to 127.0.0.1:port;
/// typed commands go to its stdin, its output lines are kept.
/// </summary>
internal sealed class StandInVideoServer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = [];

    public StandInVideoServer(int port, string id, string password, int channels = 2)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')); // tests/Backend.Tests/bin/<configuration>/<framework>
        // Five Parent steps climb from the test output folder to the repository root, and the DLL
        // is looked up under the same configuration and framework folder names.
        var dll = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "stubs/VideoServerStandIn/bin",
            output.Parent.Name, output.Name, "VideoServerStandIn.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--connect", $"127.0.0.1:{port}", "--id", id, "--password", password, "--channels", $"{channels}", "--reconnect", "0.2" },
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        _process.OutputDataReceived += (_, e) =>
        {
            // Lines arrive on a background thread, hence the lock; a null Data marks the end of
            // output and is skipped.
            if (e.Data is { } line)
                lock (_lines)
                    _lines.Add(line);
        };
        _process.BeginOutputReadLine();
    }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    /// <summary>The first output line holding <paramref name="text"/>, waited for.</summary>
    public async Task<string> WaitForAsync(string text)
    {
        string? line = null;
        await Until(() =>
        {
            lock (_lines)
                return (line = _lines.Find(l => l.Contains(text))) is not null;
        });
        return line!;
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }

    public static async Task Until(Func<bool> condition) => await Until(() => Task.FromResult(condition()));

    public static async Task Until(Func<Task<bool>> condition)
    {
        // The condition is tried first, then every 50 ms for up to 20 seconds; once the deadline
        // passes, the assertion fails the test.
        for (var stop = DateTime.UtcNow.AddSeconds(20); !await condition(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < stop, "Timed out");
    }
}
