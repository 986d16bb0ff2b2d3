/*
 * Extension helpers that pull HTTP failure details out of exceptions: the response body of a Flurl
 * HTTP failure, and a status code searched down the inner-exception chain. CheckCode builds on
 * GetStatusCode, and FindInnerException walks the same chain looking for a given exception type.
 */
using Flurl.Http;
using System.Net;

namespace Cyverex.Agent.ForestRecovery.Client;

public static class ExceptionExtension
{
    public static async Task<string?> GetErrorDetailsStringAsync(this Exception exception)
    {
        if (exception is FlurlHttpException httpEx)
        {
            // Reading the response body can itself throw; such errors are swallowed, so the caller
            // gets null.
            try
            {
                return await httpEx.GetResponseStringAsync();
            }
            catch (Exception)
            { }
        }

        return null;
    }

    public static bool CheckCode(this Exception exception, HttpStatusCode code)
    {
        // A missing status code never equals the given code, so such exceptions yield false.
        return exception.GetStatusCode() == (int)code;
    }

    /// <summary>
    /// Get status code
    /// </summary>
    /// <param name="exception"></param>
    /// <returns></returns>
    public static int? GetStatusCode(this Exception? exception)
    {
        if (exception == null)
            return null;

        if (exception is FlurlHttpException flEX)
        {
            if (flEX.StatusCode.HasValue)
                return flEX.StatusCode;
        }

        if (exception is HttpRequestException httpEX)
        {
            if (httpEX.StatusCode.HasValue)
                return (int)httpEX.StatusCode;
        }

        // Recurses into InnerException until a status code turns up, returning null once the chain
        // ends.
        return GetStatusCode(exception.InnerException);
    }

    /// <summary>
    /// Find inner exception
    /// </summary>
    /// <typeparam name="TException"></typeparam>
    /// <param name="exception"></param>
    /// <returns></returns>
    public static TException? FindInnerException<TException>(this Exception exception) where TException : Exception
    {
        for (var ex = exception; ex != null; ex = ex.InnerException!)
        {
            if (ex is TException findEx)
                return findEx;
        }
        return null;
    }
}
