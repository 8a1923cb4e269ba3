/*
 * Collects error messages in memory for tests and separately records whether an operation was
 * reported as canceled.
 */
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Localization;

public class TestsErrorsList: IErrorsCollector
{
	public bool HasErrors => _errors.Count > 0;

	public IReadOnlyList<string> GetErrors()
	{
		// Returns the backing list itself, so a list obtained earlier also shows later Add calls.
		return _errors;
	}

	public bool IsOperationCanceled { get; private set; }
	public void OperationCanceled()
	{
		IsOperationCanceled = true;
	}

	public void Add(string error, int code = 0)
	{
		// The code argument is ignored; only the message is kept, and a duplicate message is
		// stored again.
		_errors.Add(error);
	}

	readonly List<string> _errors = new List<string>();
}
