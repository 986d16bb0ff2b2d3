using System;

namespace Cyverex.ServiceManager.Office365.Exchange.Exceptions
{
    /// <summary>
    /// A broken Exchange shell session; ExchangeSession disposes the session and retries.
    /// </summary>
    public class ExchangeSessionException : Exception
    {
    }
}
