using System;

namespace Cyverex.ServiceManager.Office365.Exchange.Exceptions
{
    /// <summary>
    /// Exchange refused the call for throttling; ExchangeSession waits and retries.
    /// </summary>
    public class ExchangeThrottlingException : Exception
    {
    }
}
