using System;
using System.ServiceModel;

namespace AAWebUI
{
    /// <summary>
    /// Runs a call on a WCF client and closes it; on a failure the channel is aborted (Close on a faulted channel
    /// throws again) and the failure goes to the caller.
    /// </summary>
    internal static class WcfExtensions
    {
        public static void Using<T>(this T client, Action<T> work) where T : ICommunicationObject
        {
            try
            {
                work(client);
                client.Close();
            }
            catch (Exception)
            {
                client.Abort();
                throw;
            }
        }
    }
}
