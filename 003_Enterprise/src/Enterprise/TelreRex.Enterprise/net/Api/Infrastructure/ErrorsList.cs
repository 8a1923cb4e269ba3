/*
 * Collects an operation's error messages as a bounded queue that keeps the newest entries and the
 * status code of the last one added, then turns them into an MVC result.
 */
using Microsoft.AspNetCore.Mvc;
using TelreRex.Enterprise.Domain.Reporters;

namespace TelreRex.Enterprise.Api.Infrastructure;

internal class ErrorsList : IErrorsCollector
{
    private readonly int _maxLength;
    
    private readonly List<string> _errors;
    private int _lastStatusCode;
    
    public bool IsOperationCanceled { get; private set; }

    public ErrorsList(int capacity = 16)
    {
        _maxLength = capacity;
        _errors = new List<string>(1);
    }

    public bool HasErrors => _errors.Count > 0;

    public IReadOnlyList<string> GetErrors() => _errors;
    
    /// <summary>
    /// Nothing reported gives 204. Errors after cancellation give an empty result. Otherwise the
    /// errors are returned, with a nonzero code argument overriding the stored last code.
    /// </summary>
    public ActionResult BuildResult(int code = 0)
    {
        if (_errors.Count > 0)
        {
            return IsOperationCanceled 
                ? new EmptyResult() 
                : ErrorsFactory.ActionResult(_errors, code != 0 ? code : _lastStatusCode);
        }
        else
            return new NoContentResult();
    }

    public void OperationCanceled()
    {
        IsOperationCanceled = true;
    }

    public void Add(string error, int code = 0)
    {
        _errors.Add(error);
        _lastStatusCode = code;
        
        // With the default capacity of 16, adding a seventeenth error drops the first.
        while (_errors.Count > _maxLength)
            _errors.RemoveAt(0);
    }
}
