/*
 * Extension methods that run a caller's action against a WCF client and then close it, or abort it
 * and rethrow if anything fails. When the client carries an admin principal that serializes to a
 * token, the action runs inside an OperationContextScope on the client's inner channel, so a
 * "web-user-claims" header holding that token goes with the calls made during the action. The
 * second overload also sets a caller's flag when the failure text names a net.tcp PolicyManager
 * service address.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyverex.PolicyManager.Common.Proxies;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManagerUI
{
    public static class WcfExtensions
    {
        public static void Using<T>(this T client, Action<T> work) where T : ICommunicationObject
        {
            try
            {
                // If the client is not an IAdminPrincipalClient, or its principal is null, the
                // token is null and the action runs without the header.
                var apg = (client as IAdminPrincipalClient)?.AdminPrincipal;
                var token = apg?.ToSecureJson(); //DO NOT REMOVE: activate an apply ClaimsPrincipal object in WCF call
                if (token != null)
                {
                    // T is only known to be an ICommunicationObject, which has no InnerChannel, so
                    // the member is bound at run time; a client without it throws a binder
                    // exception, which the general catch below handles.
                    dynamic dynamicClient = client;
                    IClientChannel innerChannel = dynamicClient.InnerChannel;
                    // The header goes into OperationContext.Current, which this scope sets only
                    // for the current thread, so only calls made inside this block carry it.
                    using (new OperationContextScope(dynamicClient.InnerChannel))
                    {
                        var header = new MessageHeader<string>(token ?? string.Empty);
                        var untypedHeader = header.GetUntypedHeader("web-user-claims", "ns");
                        OperationContext.Current.OutgoingMessageHeaders.Add(untypedHeader);

                        work(client);
                    }
                }
                else work(client);

                // Reached only after the action succeeds; an exception from the action or from
                // Close goes to the catches below.
                client.Close();
            }
            catch (CommunicationException e)
            {
                PM.GetLog().Trace(e, $"ICommunicationObject(CommunicationException)>>");
                // Abort tears the channel down without the graceful close that a faulted channel
                // would reject; the bare throw keeps the original stack trace.
                client.Abort();
                throw;
            }
            catch (TimeoutException  e)
            {
                PM.GetLog().Trace(e, $"ICommunicationObject(TimeoutException)>>");
                client.Abort();
                throw;
            }
            catch (Exception  e)
            {
                PM.GetLog().Trace(e, $"ICommunicationObject(Exception)>>");
                client.Abort();
                throw;
            }
        }

        /// <summary>
        /// Sets stoped to true only when the failure text matches; otherwise stoped keeps whatever
        /// value the caller passed in.
        /// </summary>
        public static void Using<T>(this T client, Action<T> work, ref bool stoped) where T : ICommunicationObject
        {
            try
            {
                var apg = (client as IAdminPrincipalClient)?.AdminPrincipal;
                var token = apg?.ToSecureJson(); //DO NOT REMOVE: activate an apply ClaimsPrincipal object in WCF call
                if (token != null)
                {
                    dynamic dynamicClient = client;
                    IClientChannel innerChannel = dynamicClient.InnerChannel;
                    using (new OperationContextScope(dynamicClient.InnerChannel))
                    {
                        var header = new MessageHeader<string>(token ?? string.Empty);
                        var untypedHeader = header.GetUntypedHeader("web-user-claims", "ns");
                        OperationContext.Current.OutgoingMessageHeaders.Add(untypedHeader);

                        work(client);
                    }
                }
                else work(client);

                client.Close();
            }
            catch (CommunicationException e)
            {
                PM.GetLog().Trace(e, $"ICommunicationObject(CommunicationException)>>");
                client.Abort();

                // The check is ordinal and case-sensitive, and both fragments must appear in the
                // exception message.
                if (e.Message.Contains("net.tcp://") && e.Message.Contains("/PolicyManager/service"))
                {
                    stoped = true;
                }

                throw;
            }
            catch (TimeoutException e)
            {
                PM.GetLog().Trace(e, $"ICommunicationObject(TimeoutException)>>");
                client.Abort();

                if (e.Message.Contains("net.tcp://") && e.Message.Contains("/PolicyManager/service"))
                {
                    stoped = true;
                }

                throw;
            }
            catch (Exception e)
            {
                PM.GetLog().Trace(e, $"ICommunicationObject(Exception)>>");
                client.Abort();

                if (e.Message.Contains("net.tcp://") && e.Message.Contains("/PolicyManager/service"))
                {
                    stoped = true;
                }

                throw;
            }
        }
    }
}
