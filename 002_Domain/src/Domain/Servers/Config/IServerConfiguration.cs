/*
 * Read-only settings for one server: its id, password and last known title.
 */
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.Servers.Config;

public interface IServerConfiguration<out TId> where TId : IServerId
{
    TId ServerId { get; }
    string Password { get; }
    string LastKnownTitle { get; }
}
