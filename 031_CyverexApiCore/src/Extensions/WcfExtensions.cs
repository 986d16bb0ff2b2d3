/*
 * Runs a caller's action against a WCF client inside an operation context that carries an outgoing
 * "api-user-claims" header. The header holds the string returned by DiffieHellman.EcDiffieHellman
 * for the authInfo XML, or an empty string if that result is null. After the action completes, the
 * client is closed. On any exception, including one thrown by Close, the client is aborted and the
 * exception is rethrown unchanged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Extensions
{
    internal static class WcfExtensions
    {
        internal static void Using<T>(this T client, AuthenticationInfo authInfo, Action<T> work) where T : ICommunicationObject
        {
            try
            {
                string authInfoContent = authInfo?.ToXml();
                var authInfoEncrypted = DiffieHellman.EcDiffieHellman(authInfoContent);;
                // The discarded cast throws if the client's InnerChannel is not an IClientChannel,
                // and the dynamic access throws if the client has no InnerChannel property at all.
                _ = (IClientChannel)((dynamic) client).InnerChannel;
                using (new OperationContextScope(((dynamic) client).InnerChannel))
                {
                    var authInfoHeader = new MessageHeader<string>(authInfoEncrypted ?? string.Empty);
                    System.ServiceModel.Channels.MessageHeader untypedHeader1 = authInfoHeader.GetUntypedHeader("api-user-claims", "ns");
                    // The header must be added after the scope is created, because
                    // OperationContext.Current then refers to the new context. The work call must
                    // also stay inside the scope so that the calls it makes carry the header.
                    OperationContext.Current.OutgoingMessageHeaders.Add(untypedHeader1);
                    work(client);
                }
                // Close runs only after the scope has been disposed, and only on success; every
                // failure path aborts instead.
                client.Close();
            }
            catch (CommunicationException commException)
            {
                var errorMessage = commException.Message;
                client.Abort();
                throw;
            }
            catch (TimeoutException timeoutException)
            {
                var errorMessage = timeoutException.Message;
                client.Abort();
                throw;
            }
            catch (Exception generalException)
            {
                var errorMessage = generalException.Message;
                client.Abort();
                throw;
            }
        }
    }
}
