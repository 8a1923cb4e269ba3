/*
 * Streams events to an HTTP client in the server-sent events text format. Producers enqueue
 * objects through TryWriteObject into a bounded channel, and RunAsync, called once per response,
 * sets the event-stream headers and drains that channel. Each event writes its own fields and
 * flushes. A delayed action also queues keep-alive comments into the same channel, and the loop
 * resets it before waiting and before each send. RunAsync returns only when the token is cancelled
 * or the channel writer completes.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using TelreRex.Enterprise.Commons;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal class ServerSentEventSender
{
    /// <summary>
    /// Web defaults give camelCase property names. Relaxed escaping leaves non-ASCII and
    /// HTML-sensitive characters unescaped in data lines.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new Serializers.IdJsonConverterFactory() }
    };
    
    private TimeSpan KeepAliveInterval { get; }
    private Channel<IServerSentEvent> Channel { get; }

    public ServerSentEventSender(int capacity, TimeSpan keepAliveInterval)
    {
        KeepAliveInterval = keepAliveInterval;
        // When full, the channel discards the oldest queued event instead of blocking, so a slow
        // client loses old events rather than stalling producers.
        Channel = System.Threading.Channels.Channel.CreateBounded<IServerSentEvent>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true
        });
    }

    public async Task RunAsync(HttpResponse response, CancellationToken cancellationToken)
    {
        using var keepAliveAction = new DelayedAction(action =>
        {
            // The callback re-queues a comment and resets itself, so keep-alives repeat for as
            // long as the stream is idle.
            Channel.Writer.TryWrite(new CommentData("KeepAlive"));
            action.Reset();
        }, KeepAliveInterval);
        
        response.Headers.Add("Cache-Control", "no-cache");
        response.Headers.Add("Content-Type", "text/event-stream");

        // Flushing here sends the headers before any event exists, so the client sees the stream
        // open immediately.
        await response.Body.FlushAsync(cancellationToken);

        keepAliveAction.Reset();
        await foreach (var @event in Channel.Reader.ReadAllAsync(cancellationToken))
        {
            keepAliveAction.Reset();
            await @event.SendAsync(response, cancellationToken);
        }
    }

    /// <summary>
    /// Under DropOldest, TryWrite succeeds even on a full channel. It returns false only once the
    /// writer has been completed.
    /// </summary>
    public bool TryWriteObject<T>(string name, T @object, string? id = null, int? retry = null)
    {
        return Channel.Writer.TryWrite(new JsonData<T>(name, @object, id, retry));
    }


    private sealed class JsonData<T> : IServerSentEvent
    {
        public string Name { get; }
        public T Object { get; }
        public string? Id { get; }
        public int? Retry { get; }

        public JsonData(string name, T @object, string? id = null, int? retry = null)
        {
            Name = name;
            Object = @object;
            Id = id;
            Retry = retry;
        }

        public async Task SendAsync(HttpResponse httpResponse, CancellationToken cancellationToken)
        {
            // Whitespace-only ids are skipped. The id and retry fields precede the event name, and
            // the trailing blank line terminates the event.
            if (!string.IsNullOrWhiteSpace(Id))
                await httpResponse.WriteAsync($"id: {Id}\n", cancellationToken);
            if (Retry is not null)
                await httpResponse.WriteAsync($"retry: {Retry.ToString()}\n", cancellationToken);
            
            await httpResponse.WriteAsync($"event: {Name}\n", cancellationToken);

            var json = JsonSerializer.Serialize(Object, JsonSerializerOptions);
            
            // Compact JSON escapes newlines inside strings, so this normally yields a single data
            // line.
            foreach (var dataLine in json.Split(Environment.NewLine))
                await httpResponse.WriteAsync($"data: {dataLine}\n", cancellationToken);
            
            await httpResponse.WriteAsync("\n", cancellationToken);
            await httpResponse.Body.FlushAsync(cancellationToken);
        }
    }
    
    private sealed class CommentData : IServerSentEvent
    {
        public string Comment { get; }

        public CommentData(string comment)
        {
            Comment = comment;
        }

        public async Task SendAsync(HttpResponse httpResponse, CancellationToken cancellationToken)
        {
            // Lines beginning with a colon are comments that clients discard, so they put traffic
            // on the connection without raising an event.
            foreach (var dataLine in Comment.Split('\n'))
                await httpResponse.WriteAsync($": {dataLine}\n", cancellationToken);
            
            await httpResponse.WriteAsync("\n", cancellationToken);
            await httpResponse.Body.FlushAsync(cancellationToken);
        }
    }

    /// <summary>
    /// This common send contract lets one channel hold both JSON events and comments.
    /// </summary>
    private interface IServerSentEvent
    {
        Task SendAsync(HttpResponse httpResponse, CancellationToken cancellationToken);
    }
}
