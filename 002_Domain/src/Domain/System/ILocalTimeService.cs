/*
 * Gives the local current time and creates disposable timers whose callback receives a DateTime.
 */
using System;

namespace TelreRex.Enterprise.Domain.System;

public interface ILocalTimeService
{
    DateTime GetOwnTime();
    IDisposable CreateTimer(TimeSpan interval, Action<DateTime> action);
}
