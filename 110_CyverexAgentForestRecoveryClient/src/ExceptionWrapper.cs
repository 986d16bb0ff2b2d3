using System;

namespace Cyverex.Agent.ForestRecovery.Client;

/// <summary>
/// The parts of an exception written to a local-mode ".failed" file: type, message, HRESULT, stack
/// trace and the inner exceptions, without the members that do not serialize (TargetSite, Data).
/// </summary>
public class ExceptionWrapper<T> where T : Exception
{
    public ExceptionWrapper(T exception)
    {
        Type = exception.GetType().FullName;
        Message = exception.Message;
        HResult = exception.HResult;
        StackTrace = exception.StackTrace;
        InnerException = exception.InnerException == null ? null : new ExceptionWrapper<Exception>(exception.InnerException);
    }

    public string Type { get; }
    public string Message { get; }
    public int HResult { get; }
    public string StackTrace { get; }
    public ExceptionWrapper<Exception> InnerException { get; }
}
