/*
 * Keeps a server-sent events stream open to one analytics server and raises NewEvent for each
 * analytics event read. A background loop asks for connection arguments, posts the current
 * subscription and parses the stream. After the stream ends or fails, the loop waits
 * ReconnectInterval or until woken. The subscribed message records the stream id, which lets Apply
 * change the subscription with a PUT instead of reopening. Apply and the loop run on different
 * threads and share the request, the current stream and the per-attempt token sources through
 * volatile fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.ServerSentEvents;
using System.Text.Json;
using TelreRex.Enterprise.Commons;
using TelreRex.Enterprise.Domain.EventsHandling;
using TelreRex.Enterprise.Domain.Servers.Connection;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Services.EventsHandling;

/// <summary>
/// События одного сервера аналитики: поток server-sent events (POST api/events/stream с JWT, подписанным ключом сервера).
/// Поток обрывается или не открывается - новая попытка через ReconnectInterval (или сразу по Apply);
/// Apply меняет подписку открытого (или открываемого) потока: PUT api/events/stream/{streamId}, не вышло - поток открывается заново.
/// </summary>
public sealed class AnalyticsServerEventsSource : IAnalyticsEventsSource<AnalyticsServerId>
{
    public sealed record ConnectionArgs(Uri ServerAddress, string Token);

    /// <summary>
    /// Returning false skips the attempt, and the loop waits before asking again.
    /// </summary>
    public delegate bool TryCreateConnectionArgsHandler(IEventsSourceLogger logger, [NotNullWhen(true)] out ConnectionArgs? args);

    private sealed record OpenedStream(ConnectionArgs Args, Guid StreamId);

    private sealed record SubscribedMessage(Guid StreamId);

    private sealed record EventMessage(Guid Id, string Kind, string Args, uint Channel, DateTime Timestamp);

    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// One client serves all instances. The timeout is turned off because an event stream stays
    /// open far longer than the default 100 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly AnalyticsServerId _serverId;
    private readonly TryCreateConnectionArgsHandler _tryCreateConnectionArgs;
    private readonly IEventsSourceLogger _logger;
    private readonly CancellationTokenSource _lifetime = new();
    private volatile EventsSubscribeRequest _request;
    private volatile CancellationTokenSource _attempt = new();
    private volatile CancellationTokenSource _wake = new();
    private volatile OpenedStream? _stream;

    public event Action<AnalyticsEvent<AnalyticsServerId>>? NewEvent;

    public AnalyticsServerEventsSource(AnalyticsServerId serverId, TryCreateConnectionArgsHandler tryCreateConnectionArgs,
        EventsSubscribeRequest request, IEventsSourceLogger logger)
    {
        _serverId = serverId;
        _tryCreateConnectionArgs = tryCreateConnectionArgs;
        _request = request;
        _logger = logger;
        _ = TaskHelper.SafeRunTask(ReadLoopAsync, _lifetime.Token);
    }

    public void Apply(EventsSubscribeRequest request)
    {
        // Stored before the stream check, so a stream that opens after this point either posted
        // this request or sees the change when its subscribed message arrives.
        Interlocked.Exchange(ref _request, request);
        var stream = _stream;
        if (stream == null)
        {
            Cancel(_wake); // a stream being opened gets it when it is open
            return;
        }

        // The PUT body is built from _request when the task runs, so it carries the newest
        // subscription even if Apply was called again.
        _ = TaskHelper.SafeRunTask(async cancellationToken =>
        {
            using var message = CreateRequest(HttpMethod.Put, stream.Args, $"api/events/stream/{stream.StreamId}");
            using var response = await Http.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.Trace("Subscription of stream {streamId} isn't updated ({status}): reconnecting", stream.StreamId, response.StatusCode);
                // Cancelling the attempt aborts the current read, and cancelling wake skips the
                // delay, so the loop reopens at once with the current subscription.
                Cancel(_attempt);
                Cancel(_wake);
            }
        }, _lifetime.Token);
    }

    public void Dispose() => _lifetime.Cancel();

    /// <summary>
    /// The loop disposes each attempt's sources when its iteration ends, while Apply may still hold
    /// one of them.
    /// </summary>
    private static void Cancel(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // New sources are made for every attempt, both linked to the lifetime, and published
            // so that Apply cancels the ones in use.
            using var wake = _wake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using var attempt = _attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                if (_tryCreateConnectionArgs(_logger, out var args))
                {
                    await ReadStreamAsync(args, attempt.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.UnknownStreamingError(ex);
            }

            // Cleared so Apply doesn't send a PUT to a stream that has closed.
            _stream = null;
            // WhenAny completes when the delay ends or is cancelled, without throwing. A wake or
            // Dispose ends the wait early, and after Dispose the while condition stops the loop.
            await Task.WhenAny(Task.Delay(ReconnectInterval, wake.Token));
        }
    }

    private async Task ReadStreamAsync(ConnectionArgs args, CancellationToken cancellationToken)
    {
        // Taken before posting, to tell later whether Apply changed the subscription while the
        // stream was opening.
        var request = _request;
        using var message = CreateRequest(HttpMethod.Post, args, "api/events/stream");
        using var response = await Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        await foreach (var item in SseParser.Create(body).EnumerateAsync(cancellationToken))
        {
            try
            {
                switch (item.EventType)
                {
                    // The stream is published before the comparison, so an Apply after this point
                    // uses the PUT, and one made before it is replayed here.
                    case "subscribed" when JsonSerializer.Deserialize<SubscribedMessage>(item.Data, Json) is { } subscribed:
                        Interlocked.Exchange(ref _stream, new(args, subscribed.StreamId));
                        _logger.Trace("Events stream {streamId} opened", subscribed.StreamId);
                        if (request != _request)
                            Apply(_request);
                        break;
                    // Events without a kind are skipped; missing args become an empty string, and
                    // the timestamp is converted to local time.
                    case "analytics" when JsonSerializer.Deserialize<EventMessage>(item.Data, Json) is { Kind: not null } e:
                        NewEvent?.Invoke(new(new AnalyticsEventId(e.Id), new AnalyticsEventKind(e.Kind), e.Args ?? "",
                            new ChannelId<AnalyticsServerId>(_serverId, e.Channel), e.Timestamp.ToLocalTime()));
                        break;
                }
            }
            catch (JsonException)
            {
                // A malformed item is logged and reading goes on with the next one.
                _logger.InvalidDataFormat(item.Data);
            }
        }

        _logger.Trace("Events stream ended");
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, ConnectionArgs args, string path)
    {
        var body = new { Channels = _request.Channels.ToDictionary(c => c.Key, c => c.Value.Select(k => k.InternalName)) };
        // The path is resolved as a relative URI, so a base address without a trailing slash loses
        // its last path segment.
        return new(method, new Uri(args.ServerAddress, path))
        {
            Content = JsonContent.Create(body, options: Json),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", args.Token) },
        };
    }
}
