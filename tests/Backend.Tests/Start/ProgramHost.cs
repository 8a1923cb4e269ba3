using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using TelreRex.Enterprise.App;
using TelreRex.Enterprise.App.Metrics;
using static TelreRex.Enterprise.SDK.API.AuthenticationApi;

namespace Backend.Tests.Start;

/// <summary>
/// The program's own host (<see cref="AuthService.CreateWebHostBuilderForTests"/>: the composition of ConfigureServices, the
/// hosted services started) in a TestServer, on a fresh database of the PostgreSQL of scripts/test.sh, with the video-server
/// listener on 127.0.0.1:<see cref="ListenerPort"/> and the admin signed in: <see cref="Client"/> sends his token.
/// <code>await using var host = await ProgramHost.StartAsync(settings => settings["FeatureManagement"]!["EventsHandling"] = false);</code>
/// </summary>
public sealed class ProgramHost : IAsyncDisposable
{
    public const string AdminName = "admin", AdminPassword = "admin-secret";

    private ProgramHost(TestServer server, string dataBase, int listenerPort)
    {
        Server = server;
        DataBase = dataBase;
        ListenerPort = listenerPort;
        Client = server.CreateClient();
    }

    public TestServer Server { get; }

    /// <summary>The program's services (storages, watchers, ...).</summary>
    public IServiceProvider Services => Server.Services;

    /// <summary>Requests with the admin's token.</summary>
    public HttpClient Client { get; }

    /// <summary>The fresh database of this host.</summary>
    public string DataBase { get; }

    /// <summary>Where the video-server listener listens, on 127.0.0.1.</summary>
    public int ListenerPort { get; }

    /// <summary>
    /// The settings of appsettings.linux.json for tests (all features on); <paramref name="configure"/> changes them before the start.
    /// </summary>
    public static async Task<ProgramHost> StartAsync(Action<JsonObject>? configure = null, [CallerMemberName] string test = "")
    {
        // Each default can be overridden by TELREREX_TEST_DB_HOST, _PORT, _USER or _PASSWORD. PORT
        // must parse as an int, or the start throws.
        static string Env(string name, string fallback) => Environment.GetEnvironmentVariable("TELREREX_TEST_DB_" + name) ?? fallback;
        // The name is the test's name in lower case, cut to 28 characters, plus "_" and 32 hex
        // digits. That is at most 61 characters, within PostgreSQL's 63-byte identifier limit, and
        // PostgreSQL folds unquoted names to lower case. For example,
        // "program_startsonpostgresql_a_" is followed by the GUID. An empty test name gives just
        // "_" and the GUID.
        var dataBase = $"{test.ToLowerInvariant()[..Math.Min(test.Length, 28)]}_{Guid.NewGuid():N}";
        // Binding port 0 lets the OS pick a free port. The probe is stopped so that the program's
        // listener can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var listenerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var settings = new JsonObject
        {
            ["StorageScheme"] = new JsonObject { ["Users"] = "DB", ["Servers"] = "DB" },
            ["DataBaseConnection"] = new JsonObject
            {
                ["Host"] = Env("HOST", "127.0.0.1"), ["Port"] = int.Parse(Env("PORT", "55432")), ["DataBaseName"] = dataBase,
                ["User"] = Env("USER", "telrerex"), ["Password"] = Env("PASSWORD", "telrerex")
            },
            ["Admin"] = new JsonObject { ["Id"] = Guid.NewGuid().ToString(), ["Name"] = AdminName, ["Password"] = AdminPassword },
            ["DominationListener"] = new JsonObject { ["Address"] = "127.0.0.1", ["Port"] = listenerPort },
            ["ProfilesStorage"] = new JsonObject { ["Folder"] = Directory.CreateTempSubdirectory("telrerex-profiles").FullName },
            ["FeatureManagement"] = new JsonObject { ["ChannelsReserving"] = true, ["EventsHandling"] = true, ["ShowServersLocalUsers"] = true }
        };
        // This runs after all the defaults are set and before serialization, so it can replace or
        // remove any entry.
        configure?.Invoke(settings);

        // Every request gets connection items, which negotiate needs under the TestServer.
        var server = new TestServer(AuthService.CreateWebHostBuilderForTests(settings.ToJsonString())
            .ConfigureServices(services => services.AddTransient<IStartupFilter, ConnectionItems>()));
        // as AuthService.InitMetrics, between the build and the run
        server.Services.GetRequiredService<MetricOnlineUserService>();
        server.Services.GetRequiredService<MetricOnlineVideoServersService>();
        server.Services.GetRequiredService<MetricOnlineAnalyticsServersService>();
        var host = new ProgramHost(server, dataBase, listenerPort);
        // If the sign-in is refused, the header carries only the scheme, so the start still
        // succeeds and later requests are refused.
        host.Client.DefaultRequestHeaders.Authorization = new("Bearer", await host.SignInAsync(AdminName, AdminPassword));
        return host;
    }

    /// <summary>POST api/Auth/login: the token, or null when refused.</summary>
    public async Task<string?> SignInAsync(string login, string password)
    {
        // A fresh client sends no Authorization header, so the login is not made with the admin's
        // token.
        using var response = await Server.CreateClient().PostAsJsonAsync("api/Auth/login", new Credentials(login, password));
        // The token comes back as a JSON string, so its quotes are trimmed.
        return response.IsSuccessStatusCode ? (await response.Content.ReadAsStringAsync()).Trim('"') : null;
    }

    /// <summary>A client with the token of <paramref name="login"/>.</summary>
    public async Task<HttpClient> CreateClientAsync(string login, string password)
    {
        var client = Server.CreateClient();
        // Unlike Client, this throws rather than sending a header with no token.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await SignInAsync(login, password)
            ?? throw new InvalidOperationException($"{login} is not signed in"));
        return client;
    }

    /// <summary>
    /// Negotiate keeps its state in the connection's items (null for a missing key), which Kestrel has and the TestServer has not.
    /// </summary>
    private sealed class ConnectionItems : IStartupFilter, IConnectionItemsFeature
    {
        public IDictionary<object, object?> Items { get; set; } = new NullForMissing();

        private sealed class NullForMissing : Dictionary<object, object?>, IDictionary<object, object?>
        {
            /// <summary>
            /// This indexer is reached only through the interface, where a missing key reads as
            /// null instead of throwing KeyNotFoundException. Its setter calls Dictionary's own
            /// indexer, so it does not recurse.
            /// </summary>
            object? IDictionary<object, object?>.this[object key]
            {
                get => TryGetValue(key, out var value) ? value : null;
                set => this[key] = value;
            }
        }

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, then) =>
            {
                // Each request gets its own items, so no negotiate state carries from one request
                // to the next.
                context.Features.Set<IConnectionItemsFeature>(new ConnectionItems());
                return then(context);
            });
            next(app);
        };
    }

    public ValueTask DisposeAsync()
    {
        // The client is disposed before the server it was created from.
        Client.Dispose();
        Server.Dispose();
        return ValueTask.CompletedTask;
    }
}
