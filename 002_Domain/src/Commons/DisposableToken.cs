namespace TelreRex.Enterprise.Commons;

/// <summary>
/// Disposable token over a value: runs <c>onInit</c> on the value when created (if given)
/// and <c>onDispose</c> on the value on the first <see cref="Dispose"/> only
/// (e.g. enter/exit a lock, subscribe/unsubscribe, a <c>finally</c> block for <c>using</c>).
/// </summary>
public sealed class DisposableToken<T> : IDisposable
{
    private readonly T _value;
    private readonly Action<T> _onDispose;
    private int _disposed;

    public DisposableToken(T value, Action<T> onDispose)
    {
        _value = value;
        _onDispose = onDispose;
    }

    public DisposableToken(T value, Action<T> onInit, Action<T> onDispose)
        : this(value, onDispose)
    {
        onInit(value);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _onDispose(_value);
    }
}
