namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// Thread-safe errors collector of one operation or one server: keeps the last <see cref="MaxLength"/>
/// errors (the oldest are dropped) and whether the operation was cancelled.
/// </summary>
public sealed class LastErrorContainer : IErrorsCollector
{
    public const int MaxLength = 16;

    private readonly List<string> _errors = new(1);
    private readonly object _syncRoot = new();
    private bool _isOperationCanceled;

    public bool HasErrors
    {
        get
        {
            lock (_syncRoot)
                return _errors.Count > 0;
        }
    }

    public IReadOnlyList<string> GetErrors()
    {
        lock (_syncRoot)
            return _errors.ToArray();
    }

    public bool IsOperationCanceled
    {
        get
        {
            lock (_syncRoot)
                return _isOperationCanceled;
        }
    }

    public void OperationCanceled()
    {
        lock (_syncRoot)
            _isOperationCanceled = true;
    }

    public void Add(string error, int code = 0)
    {
        lock (_syncRoot)
        {
            _errors.Add(error);

            if (_errors.Count > MaxLength)
                _errors.RemoveRange(0, _errors.Count - MaxLength);
        }
    }
}
