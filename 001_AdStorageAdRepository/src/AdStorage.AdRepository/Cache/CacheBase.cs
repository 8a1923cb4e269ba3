namespace AdStorage.AdRepository.Cache;

/// <summary>
/// Кеш, сбрасываемый каждый период обновления: после сброса данные читаются из AD заново
/// </summary>
public abstract class CacheBase : IDisposable
{
    private readonly Timer _timer;

    protected CacheBase(TimeSpan refreshPeriod)
    {
        _timer = new Timer(_ => Reset(), null, refreshPeriod, refreshPeriod);
    }

    public abstract void Reset();

    public void Dispose() => _timer.Dispose();
}
