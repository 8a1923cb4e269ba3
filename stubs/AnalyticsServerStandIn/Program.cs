// Stand-in analytics server: stands in for the maker's TelreRex analytics server (a separate host, not to be had),
// for the back end's ConnectedAnalyticsServersWatcher and its AnalyticsServerEventsSource. Written from the back
// end's callers only (006 ConnectedAnalyticsServersWatcher.cs, 004 JwtFactory.cs, 003 AnalyticsServerAuthController.cs)
// and answering the SDK stand-in (stubs/TelreRex.Analytics/). Console program, HTTP on 127.0.0.1:<port>.
//
// Command line: --port <n> --password <p> [--login ExternalAuthService] [--id <guid>] [--name <title>]
//   [--channels <count> | --channel-indexes 0,2,5] [--api-version 1.0] [--key <base64, >= 32 bytes>]
//   [--keep-alive <seconds>] [--help]   (full text: StandInOptions.Usage, printed by --help)
//
// HTTP (JSON, camelCase; error bodies {"error": "..."}):
//   GET  /api/server/info        no sign-in -> {"serverId":"<guid>","apiVersion":"1.0","name":"<title>"}
//   POST /api/auth/jwt           {"login","password"} -> 200 {"token","expires"} | 401 {"error":"wrong login or password"}
//   GET  /api/access/key         Bearer <sign-in jwt> -> {"key":"<base64>"}
//   GET  /api/channels           Bearer <sign-in jwt> -> [{"index":0,"name":"Analytics channel 0"}, ...]
//   GET  /api/status?apiVersion=<x.y>  Bearer <sign-in jwt> -> {"state","serverTime","startedAt","apiVersion"}; 400 if
//                                the major version differs
//   POST /api/events/stream      Bearer <events jwt>; body {"channels": {"<channel index>": ["<kind>", ...]}}
//                                -> 200 text/event-stream (server-sent events), open until ended
//   PUT  /api/events/stream/<streamId>  Bearer <events jwt>; same body: replaces the subscription -> 204 | 404
//
// JWTs: HMAC-SHA256 with the server's key (the one api/access/key hands out), issuer "TelreRex.Analytics",
// audience "TelreRex.Client", lifetime checked (1 min skew), no "kid" needed: exactly what the back end's
// JwtFactory.TryCreateToken(user, key, serverTime, ...) mints. The sign-in JWT (60 min) has role "Service" (key,
// channels, status need it); the events stream needs a role claim ("role" or ClaimTypes.Role) whose value, split at
// commas, holds "EventsHandling" (AnalyticsServerPermissions.EventsHandling.ToString(): the back end's pseudo-user
// "EventsHandlingStream"). 401 without a valid token, 403 with a valid one lacking the role.
//
// Event stream (server-sent events, UTF-8; each message ends with an empty line):
//   event: subscribed
//   data: {"streamId":"<guid>","channels":{"0":["motion"]}}             first message, once
//
//   id: <event guid>
//   event: analytics
//   data: {"id":"<event guid>","kind":"<kind>","args":"<text>","channel":<uint>,"timestamp":"<ISO 8601 UTC, Z>"}
//
//   : keep-alive                                                        comment line when idle (--keep-alive)
// An event goes to a stream when its channel index is a key of the subscription and its kind (ordinal,
// case-sensitive) is in that key's list. No replay: only events emitted after the subscription. The stream ends
// (response completes) on `drop`, `stop`, Ctrl+C; a client sees the end of the response body or a broken connection.
//
// Stdin commands: event <channel> <kind> [args...] | name <title> | subscribers | drop | help | stop.
// Stdout: "READY http://127.0.0.1:<port> id=<guid>" once listening; then a line per sign-in, stream and event
// ("EMITTED <event guid> channel=<n> kind=<kind> subscribers=<count>").
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

using AnalyticsServerStandIn;

const string Issuer = "TelreRex.Analytics";
const string Audience = "TelreRex.Client";
const string ServiceRole = "Service";
const string EventsHandlingRole = "EventsHandling";

var options = StandInOptions.TryParse(args, out var argsError);
if (options == null)
{
    Console.Error.WriteLine(argsError);
    Console.Error.WriteLine("Run with --help for the usage.");
    return 2;
}

if (options.Help)
{
    Console.WriteLine(StandInOptions.Usage);
    return 0;
}

var serverName = options.Name;
var startedAt = DateTime.UtcNow;
var signingKey = new SymmetricSecurityKey(options.Key);
var streams = new EventStreams();

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase);
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
builder.Services
    .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o =>
    {
        o.MapInboundClaims = true;
        o.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = Issuer,
            ValidateAudience = true,
            ValidAudience = Audience,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(1),
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = signingKey,
            NameClaimType = ClaimTypes.Name,
            RoleClaimType = ClaimTypes.Role,
        };
        o.Events = new JwtBearerEvents
        {
            OnAuthenticationFailed = ctx =>
            {
                Console.WriteLine($"TOKEN REFUSED {ctx.Request.Method} {ctx.Request.Path}: {ctx.Exception.Message.Split('\n')[0].Trim()}");
                return Task.CompletedTask;
            },
        };
    });
builder.Services.AddAuthorization(o =>
{
    o.AddPolicy(ServiceRole, p => p.RequireAuthenticatedUser().RequireAssertion(c => HasRole(c.User, ServiceRole)));
    o.AddPolicy(EventsHandlingRole, p => p.RequireAuthenticatedUser().RequireAssertion(c => HasRole(c.User, EventsHandlingRole)));
});

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/api/server/info", () => Results.Ok(new
{
    serverId = options.Id.ToString(),
    apiVersion = options.ApiVersion,
    name = serverName,
}));

app.MapPost("/api/auth/jwt", (SignInRequest? request) =>
{
    if (request == null || request.Login != options.Login || request.Password != options.Password)
    {
        Console.WriteLine($"SIGN-IN REFUSED login={request?.Login}");
        return Results.Json(new { error = "wrong login or password" }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var now = DateTime.UtcNow;
    var expires = now.AddMinutes(60);
    var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer,
        Audience = Audience,
        Subject = new ClaimsIdentity(
        [
            new Claim("nameid", Guid.Empty.ToString()),
            new Claim("unique_name", request.Login),
            new Claim("role", ServiceRole),
        ]),
        NotBefore = now,
        Expires = expires,
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256),
    });
    Console.WriteLine($"SIGNED-IN login={request.Login}");
    return Results.Ok(new { token, expires });
});

app.MapGet("/api/access/key", () => Results.Ok(new { key = Convert.ToBase64String(options.Key) }))
    .RequireAuthorization(ServiceRole);

app.MapGet("/api/channels", () => Results.Ok(options.Channels
        .Select(c => new { index = (int)c, name = $"Analytics channel {c}" })))
    .RequireAuthorization(ServiceRole);

app.MapGet("/api/status", (string? apiVersion) =>
{
    var own = Version.Parse(options.ApiVersion);
    if (apiVersion != null && (!Version.TryParse(apiVersion, out var asked) || asked.Major != own.Major))
    {
        return Results.Json(new { error = $"unsupported API version {apiVersion}; this server speaks {options.ApiVersion}" },
            statusCode: StatusCodes.Status400BadRequest);
    }

    return Results.Ok(new { state = "Running", serverTime = DateTime.UtcNow, startedAt, apiVersion = options.ApiVersion });
}).RequireAuthorization(ServiceRole);

app.MapPost("/api/events/stream", async (HttpContext ctx, SubscriptionRequest? request) =>
{
    var subscription = EventStreams.ToSubscription(request);
    var client = $"{ctx.User.Identity?.Name ?? "?"}@{ctx.Connection.RemoteIpAddress}:{ctx.Connection.RemotePort}";
    var stream = streams.Open(client, subscription);
    Console.WriteLine($"STREAM OPEN {stream.Id} {client} {EventStreams.Describe(subscription)}");

    ctx.Response.StatusCode = StatusCodes.Status200OK;
    ctx.Response.ContentType = "text/event-stream; charset=utf-8";
    ctx.Response.Headers.CacheControl = "no-cache";
    ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

    using var ended = CancellationTokenSource.CreateLinkedTokenSource(
        ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    try
    {
        await EventStreams.WriteAsync(ctx.Response, stream, options.KeepAlive, ended.Token);
    }
    catch (OperationCanceledException)
    {
    }
    catch (IOException)
    {
    }
    finally
    {
        streams.Close(stream);
        Console.WriteLine($"STREAM CLOSED {stream.Id}");
    }
}).RequireAuthorization(EventsHandlingRole);

app.MapPut("/api/events/stream/{streamId:guid}", (Guid streamId, SubscriptionRequest? request) =>
{
    if (!streams.TryGet(streamId, out var stream))
    {
        return Results.Json(new { error = $"no open stream {streamId}" }, statusCode: StatusCodes.Status404NotFound);
    }

    stream.Replace(EventStreams.ToSubscription(request));
    Console.WriteLine($"STREAM UPDATED {stream.Id} {EventStreams.Describe(stream.Subscription)}");
    return Results.NoContent();
}).RequireAuthorization(EventsHandlingRole);

app.Lifetime.ApplicationStopping.Register(() => streams.DropAll());

try
{
    await app.StartAsync();
}
catch (Exception ex)
{
    Console.Error.WriteLine($"can't listen on 127.0.0.1:{options.Port}: {ex.Message}");
    return 1;
}

Console.WriteLine($"READY http://127.0.0.1:{options.Port} id={options.Id}");
Console.WriteLine($"name={serverName} apiVersion={options.ApiVersion} login={options.Login} " +
                  $"channels={string.Join(",", options.Channels)} key={Convert.ToBase64String(options.Key)}");

var commands = new Thread(() => ReadCommands(app.Lifetime)) { IsBackground = true, Name = "stdin commands" };
commands.Start();

await app.WaitForShutdownAsync();
Console.WriteLine("STOPPED");
return 0;

void ReadCommands(IHostApplicationLifetime lifetime)
{
    while (!lifetime.ApplicationStopping.IsCancellationRequested)
    {
        string? line;
        try
        {
            line = Console.ReadLine();
        }
        catch (IOException)
        {
            return;
        }

        if (line == null)
        {
            return; // stdin closed: keep serving until Ctrl+C / SIGTERM
        }

        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            continue;
        }

        var rest = parts.Length > 1 ? parts[1] : "";
        switch (parts[0].ToLowerInvariant())
        {
            case "event":
                EmitCommand(rest);
                break;
            case "name":
                if (rest.Length == 0)
                {
                    Console.WriteLine("ERROR usage: name <title>");
                    break;
                }

                serverName = rest;
                Console.WriteLine($"NAME {serverName}");
                break;
            case "subscribers":
                var open = streams.Snapshot();
                Console.WriteLine($"SUBSCRIBERS {open.Count}");
                foreach (var s in open)
                {
                    Console.WriteLine($"  {s.Id} {s.Client} {EventStreams.Describe(s.Subscription)}");
                }

                break;
            case "drop":
                Console.WriteLine($"DROPPED {streams.DropAll()}");
                break;
            case "help":
                Console.WriteLine("commands: event <channel> <kind> [args...] | name <title> | subscribers | drop | help | stop");
                break;
            case "stop":
            case "quit":
            case "exit":
                lifetime.StopApplication();
                return;
            default:
                Console.WriteLine($"ERROR unknown command '{parts[0]}' (help lists them)");
                break;
        }
    }
}

void EmitCommand(string text)
{
    var parts = text.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length < 2 || !uint.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var channel))
    {
        Console.WriteLine("ERROR usage: event <channel> <kind> [args...]");
        return;
    }

    if (!options.Channels.Contains(channel))
    {
        Console.WriteLine($"ERROR no channel {channel} (channels: {string.Join(",", options.Channels)})");
        return;
    }

    var message = new AnalyticsEventMessage(Guid.NewGuid(), parts[1], parts.Length > 2 ? parts[2] : "", channel, DateTime.UtcNow);
    var count = streams.Emit(message);
    Console.WriteLine($"EMITTED {message.Id} channel={channel} kind={message.Kind} subscribers={count}");
}

static bool HasRole(ClaimsPrincipal user, string role)
    => user.Claims
        .Where(c => c.Type is ClaimTypes.Role or "role")
        .SelectMany(c => c.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        .Contains(role, StringComparer.Ordinal);

internal sealed record SignInRequest(string? Login, string? Password);
