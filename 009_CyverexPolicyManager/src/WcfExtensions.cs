/*
 * Runs a piece of work against a WCF client and then closes it. If the work or the close throws,
 * the client is aborted instead, the exception is logged at trace level and rethrown to the
 * caller. The second overload does the same and also sets the caller's flag when the exception
 * message names a net.tcp address containing "/PolicyManager/service".
 */
using System;
using System.ServiceModel;

namespace Cyverex.PolicyManager
{
    public static class WcfExtensions
    {
        public static void Using<T>(this T client, Action<T> work) where T : ICommunicationObject
        {
            try
            {
                work(client);
                // Close sits inside the try, so a failure during the graceful close is also caught
                // and ends in Abort.
                client.Close();
            }
            catch (CommunicationException exp)
            {
                PolicyManagerWindowsService.GetLog().Trace(exp, "ICommunicationObject(CommunicationException)>>");
                // Abort tears the channel down at once; calling Close on a faulted channel would
                // throw again.
                client.Abort();
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (TimeoutException exp)
            {
                PolicyManagerWindowsService.GetLog().Trace(exp, "ICommunicationObject(TimeoutException)>>");
                client.Abort();
                throw;
            }
            catch (Exception exp)
            {
                PolicyManagerWindowsService.GetLog().Trace(exp, "ICommunicationObject(Exception)>>");
                client.Abort();
                throw;
            }
        }

        /// <summary>
        /// The flag is only ever set to true and never reset, so the caller must start it at false.
        /// </summary>
        public static void Using<T>(this T client, Action<T> work, ref bool stoped) where T : ICommunicationObject
        {
            try
            {
                work(client);
                client.Close();
            }
            catch (CommunicationException exp)
            {
                PolicyManagerWindowsService.GetLog().Trace(exp, "ICommunicationObject(CommunicationException)>>");
                client.Abort();
                // The endpoint is recognized only by the text of the message; an exception whose
                // message lacks either substring leaves the flag unchanged.
                if (exp.Message.Contains("net.tcp://") && exp.Message.Contains("/PolicyManager/service"))
                    stoped = true;
                throw;
            }
            catch (TimeoutException exp)
            {
                PolicyManagerWindowsService.GetLog().Trace(exp, "ICommunicationObject(TimeoutException)>>");
                client.Abort();
                if (exp.Message.Contains("net.tcp://") && exp.Message.Contains("/PolicyManager/service"))
                    stoped = true;
                throw;
            }
            catch (Exception exp)
            {
                PolicyManagerWindowsService.GetLog().Trace(exp, "ICommunicationObject(Exception)>>");
                client.Abort();
                if (exp.Message.Contains("net.tcp://") && exp.Message.Contains("/PolicyManager/service"))
                    stoped = true;
                throw;
            }
        }
    }
}
