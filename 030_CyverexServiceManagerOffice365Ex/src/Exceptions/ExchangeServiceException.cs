using System;

namespace Cyverex.ServiceManager.Office365.Exchange.Exceptions
{
    /// <summary>
    /// A failure of the Exchange service behind the shell session; ExchangeSession retries it and
    /// wraps shell parse errors in it.
    /// </summary>
    public class ExchangeServiceException : Exception
    {
        public ExchangeServiceException(Exception innerException)
            : base(innerException?.Message, innerException)
        {
        }
    }
}
