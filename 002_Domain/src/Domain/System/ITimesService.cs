/*
 * Adds a try-lookup of one server's time to the local time service. The type parameter T is
 * contravariant.
 */
using System.Diagnostics.CodeAnalysis;
using TelreRex.Enterprise.Domain.Shared;

namespace TelreRex.Enterprise.Domain.System;

public interface ITimesService<in T> : ILocalTimeService where T : IServerId
{
    bool TryGetServerTime(T serverId, out DateTime serverTime);
}
