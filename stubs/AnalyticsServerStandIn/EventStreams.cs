// Stand-in analytics server (for the maker's analytics server, a separate host not to be had): the open event
// streams and their subscriptions. Written from the back end's callers; wire format: Program.cs, top comment.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace AnalyticsServerStandIn;

/// <summary>Body of POST/PUT api/events/stream: event kinds by channel index.</summary>
internal sealed class SubscriptionRequest
{
    [JsonPropertyName("channels")]
    public Dictionary<uint, List<string>>? Channels { get; set; }
}

/// <summary>One analytics event as sent in a stream's "data:" line.</summary>
internal sealed record AnalyticsEventMessage(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("args")] string Args,
    [property: JsonPropertyName("channel")] uint Channel,
    [property: JsonPropertyName("timestamp")] DateTime Timestamp);

/// <summary>One open event stream.</summary>
internal sealed class EventStream
{
    private volatile IReadOnlyDictionary<uint, HashSet<string>> _subscription;

    public Guid Id { get; } = Guid.NewGuid();

    public string Client { get; }

    public Channel<AnalyticsEventMessage> Queue { get; } =
        Channel.CreateBounded<AnalyticsEventMessage>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    public IReadOnlyDictionary<uint, HashSet<string>> Subscription => _subscription;

    public EventStream(string client, IReadOnlyDictionary<uint, HashSet<string>> subscription)
    {
        Client = client;
        _subscription = subscription;
    }

    public void Replace(IReadOnlyDictionary<uint, HashSet<string>> subscription) => _subscription = subscription;

    public bool Wants(AnalyticsEventMessage message)
        => _subscription.TryGetValue(message.Channel, out var kinds) && kinds.Contains(message.Kind);
}

/// <summary>All open event streams of the server.</summary>
internal sealed class EventStreams
{
    private readonly ConcurrentDictionary<Guid, EventStream> _streams = new();

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IReadOnlyDictionary<uint, HashSet<string>> ToSubscription(SubscriptionRequest? request)
        => (request?.Channels ?? new())
            .ToDictionary(p => p.Key, p => new HashSet<string>(p.Value ?? [], StringComparer.Ordinal));

    public static string Describe(IReadOnlyDictionary<uint, HashSet<string>> subscription)
        => subscription.Count == 0
            ? "(nothing)"
            : string.Join("; ", subscription.OrderBy(p => p.Key).Select(p => $"{p.Key}: {string.Join(",", p.Value)}"));

    public EventStream Open(string client, IReadOnlyDictionary<uint, HashSet<string>> subscription)
    {
        var stream = new EventStream(client, subscription);
        _streams[stream.Id] = stream;
        return stream;
    }

    public void Close(EventStream stream)
    {
        _streams.TryRemove(stream.Id, out _);
        stream.Queue.Writer.TryComplete();
    }

    public bool TryGet(Guid id, out EventStream stream) => _streams.TryGetValue(id, out stream!);

    public IReadOnlyList<EventStream> Snapshot() => _streams.Values.ToList();

    /// <summary>Queues the event to every stream that wants it; how many.</summary>
    public int Emit(AnalyticsEventMessage message)
    {
        var count = 0;
        foreach (var stream in _streams.Values)
        {
            if (stream.Wants(message) && stream.Queue.Writer.TryWrite(message))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Ends every open stream.</summary>
    public int DropAll()
    {
        var count = 0;
        foreach (var stream in _streams.Values)
        {
            Close(stream);
            count++;
        }

        return count;
    }

    /// <summary>Writes the stream's messages as server-sent events until it ends.</summary>
    public static async Task WriteAsync(
        HttpResponse response, EventStream stream, TimeSpan keepAlive, CancellationToken cancellationToken)
    {
        var subscribed = JsonSerializer.Serialize(new
        {
            streamId = stream.Id,
            channels = stream.Subscription.ToDictionary(p => p.Key.ToString(), p => p.Value.ToArray()),
        }, Json);
        await response.WriteAsync($"event: subscribed\ndata: {subscribed}\n\n", cancellationToken);
        await response.Body.FlushAsync(cancellationToken);

        var reader = stream.Queue.Reader;
        while (!cancellationToken.IsCancellationRequested)
        {
            bool more;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                wait.CancelAfter(keepAlive);
                try
                {
                    more = await reader.WaitToReadAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    await response.WriteAsync(": keep-alive\n\n", cancellationToken);
                    await response.Body.FlushAsync(cancellationToken);
                    continue;
                }
            }

            if (!more)
            {
                return;
            }

            while (reader.TryRead(out var message))
            {
                var data = JsonSerializer.Serialize(message, Json);
                await response.WriteAsync($"id: {message.Id}\nevent: analytics\ndata: {data}\n\n", cancellationToken);
            }

            await response.Body.FlushAsync(cancellationToken);
        }
    }
}
