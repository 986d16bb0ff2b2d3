namespace Cyverex.ServiceManager.Common.Contracts.Exceptions;

/// <summary>
/// Thrown to ask for the call to be tried again; the retry handlers always retry it.
/// </summary>
public class RetryException : Exception
{
    public RetryException(string message) : base(message)
    {
    }
}
