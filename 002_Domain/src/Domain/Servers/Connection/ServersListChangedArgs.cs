/*
 * Pairs a server list change action with the server it concerns.
 */
namespace TelreRex.Enterprise.Domain.Servers.Connection;

public sealed record ServersListChangedArgs<T>(ServersListChangedAction Action, T Server);
