/*
 * Sends calls from the Graph API to the policy manager's WCF services and returns their results.
 * CommunicationManager resolves the server, TCP port and endpoint type once, builds a new rules or
 * licenses proxy for every operation, and runs the call through the Using extension. Using
 * attaches an "api-user-claims" header, made from the caller's AuthenticationInfo, to the outgoing
 * message, runs the call, then closes the proxy, or aborts it and rethrows on any exception. Each
 * public operation copies the service's return value out of the lambda through a captured local
 * and returns it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using Cyverex.Api.Core;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;

namespace Cyverex.Api.Graph.Communication
{
    #region Extensions

    static class WcfExtensions
    {
        /// <summary>
        /// Runs one call on a proxy that is closed afterwards, so a client passed here must not be
        /// used again.
        /// </summary>
        internal static void Using<T>(this T client, AuthenticationInfo authInfo, Action<T> work)
            where T : ICommunicationObject
        {
            try
            {
                // A null authInfo gives a null argument through the ?. operator; whatever
                // EcDiffieHellman returns for it, a null result is replaced by an empty header
                // value below.
                var dhAuthInfo = DiffieHellman.EcDiffieHellman(authInfo?.ToXml());

                // T is only constrained to ICommunicationObject, so InnerChannel is bound at run
                // time; a T without that member throws here and reaches the last catch, which
                // aborts and rethrows.
                dynamic dynamicClient = client;
                var clientChannel = ((IClientChannel)dynamicClient.InnerChannel);
                // The header must be added inside this scope, because only the scope makes
                // OperationContext.Current refer to this channel for the call made by work.
                using (new OperationContextScope(dynamicClient.InnerChannel))
                {
                    var messageHeader = new MessageHeader<string>(dhAuthInfo ?? string.Empty);
                    var untypedMessageHeader = messageHeader.GetUntypedHeader("api-user-claims", "ns");
                    OperationContext.Current.OutgoingMessageHeaders.Add(untypedMessageHeader);

                    // Do invocation
                    work(client);
                }

                // Close runs only after the scope is disposed and work has returned without an
                // exception; any failure skips it and goes to Abort.
                client.Close();
            }
            catch (CommunicationException exp)
            {
                // ReSharper disable once UnusedVariable
                var message = exp.Message;
                // Abort, not Close, is used after a failure; the bare throw then rethrows the
                // original exception with its stack trace.
                client.Abort();
                throw;
            }
            catch (TimeoutException exp)
            {
                // ReSharper disable once UnusedVariable
                var message = exp.Message;
                client.Abort();
                throw;
            }
            catch (Exception exp)
            {
                // ReSharper disable once UnusedVariable
                var message = exp.Message;
                client.Abort();
                throw;
            }
        }
    }

    #endregion

    /// <summary>
    /// Holds the connection settings for every proxy it builds, and exposes one method for each
    /// remote operation.
    /// </summary>
    internal sealed class CommunicationManager
    {
        #region Properties

        /// <summary>
        /// ServerName, TcpPort and ConnectionType are read each time a proxy is built, so changing
        /// them on the shared instance affects every later call made through it.
        /// </summary>
        public string ServerName { get; set; }
        public int TcpPort { get; set; }
        public EndpointType ConnectionType { get; set; }

        #endregion

        #region Singleton

        private static CommunicationManager _current;
        /// <summary>
        /// With global true, the first call creates one instance that later calls reuse; with
        /// false, each call gets a fresh instance whose settings are read from configuration again.
        /// </summary>
        public static CommunicationManager GetCommunicationManager(bool global = true)
        {
            if (!global)
                return new CommunicationManager();

            return _current ?? (_current = new CommunicationManager());
        }
        #endregion

        #region Constructor

        public CommunicationManager()
        {
            int port;

            try
            {
                const int defaultPort = 7800;

                // Worked cases: "8080" gives 8080; "0" or "-5" gives 7800; a missing or blank
                // value gives 7800; "abc" or a value too large for Int32 makes Convert throw, and
                // the catch gives 7800. Any positive value is kept as given.
                var str = ConfigurationManager.AppSettings["ServiceTcpPort"];
                if (!string.IsNullOrWhiteSpace(str))
                {
                    port = Convert.ToInt32(str);
                    if (port <= 0)
                        port = defaultPort;
                }
                else
                {
                    port = 7800;
                }
            }
            catch
            {
                port = 7800;
            }

            ServerName = "localhost";
            TcpPort = port;
            ConnectionType = EndpointType.NetTcp;
        }

        #endregion

        #region Client Proxies

        /// <summary>
        /// A new proxy is built for every operation, because Using closes the proxy it receives.
        /// </summary>
        private RulesManagerClient GetRulesManagerClient()
        {
            return new RulesManagerClient(ConnectionType, ServerName, TcpPort);
        }

        private LicensesInfoClient GetLicensesInfoClient()
        {
            return new LicensesInfoClient(ConnectionType, ServerName, TcpPort);
        }

        #endregion

        #region Rule Management

        public List<PolicyRule> ListRules(AuthenticationInfo authInfo)
        {
            // Stays null only if the service returns null, because any failure leaves through the
            // rethrow and never reaches the return.
            List<PolicyRule> result = null;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    result = channel.ListRules();
                });
            }
            catch
            {
                throw;
            }

            return result;
        }

        #endregion

        #region Device Management

        public List<ExtSetVal> ListOptimizationModels(AuthenticationInfo authInfo)
        {
            List<ExtSetVal> result = null;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    result = channel.ListOptimizationModels();
                });
            }
            catch
            {
                throw;
            }

            return result;
        }

        #endregion

        #region AdminUnit Management

        public bool AddAdminUnit(AuthenticationInfo authInfo, AdminUnitWebQuery auWq)
        {
            var res = false;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    res = channel.AddAdminUnit(auWq);
                });
            }
            catch
            {
                throw;
            }

            return res;
        }

        public bool UpdateAdminUnit(AuthenticationInfo authInfo, AdminUnitWebQuery auWq)
        {
            var res = false;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    res = channel.UpdateAdminUnit(auWq);
                });
            }
            catch
            {
                throw;
            }

            return res;
        }

        public bool DeleteAdminUnit(AuthenticationInfo authInfo, Guid auId)
        {
            var res = false;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    res = channel.DeleteAdminUnit(auId);
                });
            }
            catch
            {
                throw;
            }

            return res;
        }

        public AdminUnitWebQuery GetAdminUnit(AuthenticationInfo authInfo, Guid auId)
        {
            AdminUnitWebQuery res = null;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    res = channel.GetAdminUnit(auId);
                });
            }
            catch
            {
                throw;
            }

            return res;
        }

        public List<AdminUnitWebQuery> GetAdminUnits(AuthenticationInfo authInfo)
        {
            // This empty list is replaced by whatever GetAdminUnits returns, so callers can still
            // receive null if the service sends null.
            var res = new List<AdminUnitWebQuery>();

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    res = channel.GetAdminUnits();
                });
            }
            catch
            {
                throw;
            }

            return res;
        }

        #endregion

        #region Rule Actions

        /// <summary>
        /// Forwards the rule id, parameters and execution context unchanged, and returns the
        /// service's preview result.
        /// </summary>
        public PreviewDataResults PreviewQueryRule(AuthenticationInfo authInfo, Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            PreviewDataResults ret = null;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    ret = channel.PreviewQueryRule(ruleId, parameters, context);
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        public WebCommandResults RunReusableActionRule(AuthenticationInfo authInfo, Guid ruleId, List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            WebCommandResults ret = null;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    ret = channel.RunReusableActionRule(ruleId, parameters, context);
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        #endregion

        #region Service Availability

        /// <summary>
        /// Unlike the other operations, this one goes to the licenses service and not the rules
        /// manager.
        /// </summary>
        public bool IsFreewareMode(AuthenticationInfo authInfo)
        {
            var ret = false;

            try
            {
                GetLicensesInfoClient().Using(authInfo, channel =>
                {
                    ret = channel.IsFreewareMode();
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        public bool IsSelfServiceEnable(AuthenticationInfo authInfo)
        {
            var ret = false;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    ret = channel.IsSelfServiceEnable();
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        public bool IsSelfServiceUserEnrolled(AuthenticationInfo authInfo, string sourceUserDN)
        {
            var ret = false;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    ret = channel.IsSelfServiceUserEnrolled(sourceUserDN);
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        #endregion

        #region Async Operations

        /// <summary>
        /// Passes asyncIds to the service as a single string; its format is whatever the service
        /// expects.
        /// </summary>
        public List<WebCommandResults> CheckAsyncOps(AuthenticationInfo authInfo, string asyncIds)
        {
            List<WebCommandResults> ret = null;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    ret = channel.CheckAsyncOps(asyncIds);
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        public bool RunRule(AuthenticationInfo authInfo, Guid ruleId, RuleExecutionContext context)
        {
            bool ret = false;

            try
            {
                GetRulesManagerClient().Using(authInfo, channel =>
                {
                    // The public name RunRule maps to the service's RunRuleNow; the caller's
                    // context, such as the asynchronous flag set by RulesController, decides how
                    // it runs.
                    ret = channel.RunRuleNow(ruleId, context);
                });
            }
            catch
            {
                throw;
            }

            return ret;
        }

        #endregion
    }
}
