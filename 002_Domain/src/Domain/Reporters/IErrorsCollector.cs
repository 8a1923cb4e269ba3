/*
 * ErrorsContainer keeps one collector per object and joins its GetErrors with newlines;
 * cancellation has its own members, kept apart from errors.
 */
namespace TelreRex.Enterprise.Domain.Reporters;

public interface IErrorsCollector
{
    bool HasErrors { get; }
    IReadOnlyList<string> GetErrors();
    bool IsOperationCanceled { get; }
    void OperationCanceled();
    void Add(string error, int code = 0);
}
