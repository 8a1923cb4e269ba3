using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace TelreRex.Enterprise.Domain.Reporters;

/// <summary>
/// Last errors kept per object (e.g. per server), thread-safe: reporters add to the collector of an object,
/// readers get them joined into one text.
/// </summary>
public sealed class ErrorsContainer<TId> where TId : notnull
{
    private readonly ConcurrentDictionary<TId, LastErrorContainer> _errors = new();

    /// <summary>
    /// The collector of <paramref name="id"/>, created on first use.
    /// </summary>
    public IErrorsCollector GetOrCreateFor(TId id) => _errors.GetOrAdd(id, _ => new LastErrorContainer());

    /// <summary>
    /// The errors of <paramref name="id"/>, one a line; false if it has none.
    /// </summary>
    public bool TryGetAll(TId id, [NotNullWhen(true)] out string? errors)
    {
        if (_errors.TryGetValue(id, out var collector))
        {
            var list = collector.GetErrors();
            if (list.Count > 0)
            {
                errors = string.Join(Environment.NewLine, list);
                return true;
            }
        }

        errors = null;
        return false;
    }

    /// <summary>
    /// Replaces the errors of <paramref name="id"/> with <paramref name="errors"/> (e.g. those collected by
    /// a reporter before the id was known).
    /// </summary>
    public void CopyFrom(TId id, IReadOnlyList<string> errors)
    {
        if (errors.Count == 0)
        {
            _errors.TryRemove(id, out _);
            return;
        }

        var collector = new LastErrorContainer();
        foreach (var error in errors)
            collector.Add(error);

        _errors[id] = collector;
    }

    public void RemoveErrors(TId id) => _errors.TryRemove(id, out _);
}
