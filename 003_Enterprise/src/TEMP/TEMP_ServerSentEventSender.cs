// TEMP: stands for the start branch's ServerSentEventSender (Api/Infrastructure) until main has it; deleted at that merge.
namespace TelreRex.Enterprise.Api.Infrastructure;

internal class ServerSentEventSender
{
    public ServerSentEventSender(int capacity, TimeSpan keepAliveInterval) { }
    public Task RunAsync(Microsoft.AspNetCore.Http.HttpResponse response, CancellationToken cancellationToken) => Task.CompletedTask;
    public bool TryWriteObject<T>(string name, T @object, string? id = null, int? retry = null) => false;
}
