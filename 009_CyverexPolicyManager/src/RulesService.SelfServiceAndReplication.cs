/*
 * Serves the self-service, role, replication, server-information and encryption-key operations of
 * the rules service, mostly by checking the caller and then handing work to _ruleManager or its
 * DbManager. Most methods start with CheckInitialization, then read the current
 * ExecutionOperationContext and throw a FaultException unless the caller's role type has the
 * Administrator flag. The self-service enrollment check builds a table from the managed domain
 * settings that maps each domain to a domain controller and credentials. It then binds to the
 * caller's directory object by SID and looks for a tagged accountNameHistory value. Key export and
 * import share a "@~id~name~key" text format and the static key held by DbManager.
 */
using Misc = Cyverex.PolicyManager.Common.Misc;
namespace Cyverex.PolicyManager
{
    using Cyverex.PolicyManager.AccessCheck;
    using Cyverex.PolicyManager.Common;
    using Cyverex.PolicyManager.Common.Domains;
    using Microsoft.Win32;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Reflection;
    using System.Security;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Xml;

    internal partial class RulesService : IWebThemeManager, IRulesManager, ISettingsManager, IRunHistoryManager, IModulesManager, IExtensionsManager, ILicensesInfo, IGroupsManager, IRolesManager, IServiceInfo, IReplication, IActivationManager, IEventSystem, ISessionCallbackControl, IDbManager, IIdentityProvider, IOktaIntegrationProvider, IM365ConfigurationProvider, IDisposable
    {
        #region Public Methods and Operators

        /// <summary>
        /// returns true if self serivce feature is enabled
        /// </summary>
        /// <returns></returns>
        public bool IsSelfServiceEnable()
        {
            // Returns true whenever CheckInitialization returns normally; no setting is read.
            CheckInitialization();
            return true;
        }

        /// <summary>
        /// Builds a map from lowercased domain name to a pair of domain controller name and
        /// credentials, used to choose the server and account for directory binds.
        /// </summary>
        private Dictionary<string, KeyValuePair<string, PSCredential>> GetDomainMappingTable()
        {
            Dictionary<string, KeyValuePair<string, PSCredential>> result = new Dictionary<string, KeyValuePair<string, PSCredential>>();
            // Settings of the "PM.Ext.AD" extension; if this list is null or empty, no mapping is
            // built and an empty dictionary is returned.
            List<ExtSetVal> sett = _ruleManager.DbManager.GetExtSettings("PM.Ext.AD");
            //Get roving credentials
            PSCredential ok_creds = null;

            if (sett != null && sett.Count > 0)
            {
                ExtSetVal credSet = sett.Find(p => p.Id == "AD_Credentials");
                // Only a value with the expected XML header and a closing "/>" is parsed; any
                // other form leaves the default credentials null.
                if (credSet != null && !String.IsNullOrWhiteSpace(credSet.Val) && credSet.Val.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") && credSet.Val.EndsWith("/>"))
                {
                    //<?xml version="1.0" encoding="utf-16"?><Credentials U="aaa" P="+++" />
                    try
                    {
                        using (XmlReader reader = XmlReader.Create(new StringReader(credSet.Val)))
                        {
                            // Reads the U and P attributes of the Credentials element; P holds an
                            // AES-encrypted password decrypted with the key from
                            // DbManager.GetEk().
                            reader.ReadToFollowing("Credentials");
                            reader.MoveToAttribute("U");
                            string U = reader.ReadContentAsString();//Get the user name
                            reader.MoveToAttribute("P");
                            string P = Misc.DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                            // The decrypted password is copied into a SecureString one character
                            // at a time because PSCredential takes a SecureString.
                            SecureString srp = new SecureString();
                            foreach (char item in P)
                                srp.AppendChar(item);
                            //Store credentials
                            ok_creds = new PSCredential(U, srp);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse or decrypt failure is only logged, so the mapping is still
                        // built, just without default credentials.
                        PolicyManagerWindowsService.GetLog().Error(ex, "GetDomainMappingTable Failed to get default PSCredential");
                    }
                }

                //Create mapping table
                ManagedDomainsRootNode mto = Cyverex.PolicyManager.CPSHost.GetCurrentManagedDomainSettings(_ruleManager.DbManager);
                // Without managed domain settings, the result stays empty even when default
                // credentials were read.
                if (mto != null)
                {
                    foreach (Common.Domains.ManagedDomain dom in mto.Domains)
                    {
                        // Excluded domains get no entry, so lookups for them fall back to a bind
                        // with no server and no explicit credentials.
                        if (dom.Exclude)
                            continue;
                        //Any roving credentials
                        PSCredential cur_cred = ok_creds;
                        //Forest specific credentials
                        Common.Domains.ManagedForest forest = mto.Forests.Find(h => String.Compare(h.Forest, dom.Forest, StringComparison.OrdinalIgnoreCase) == 0);
                        // Credentials are chosen from most to least specific: the domain's own,
                        // then its forest's, then the default. For example, a domain without its
                        // own user name in a forest that has one uses the forest credentials.
                        if (forest != null && forest.Credentials != null && !string.IsNullOrWhiteSpace(forest.Credentials.UserName))
                            cur_cred = forest.Credentials;
                        //Domain specific credentials
                        if (dom.Credentials != null && !string.IsNullOrWhiteSpace(dom.Credentials.UserName))
                            cur_cred = dom.Credentials;

                        // Keys are lowercased so that lookups with a lowercased string match
                        // regardless of the case stored in the settings.
                        string domName = dom.Domain.ToLower();
                        {
                            // When two domains lower-case to the same name, the first entry is
                            // kept and the later one is only traced.
                            if (!result.ContainsKey(domName)) //skip dublicates sid!!!!
                                result.Add(domName, new KeyValuePair<string, PSCredential>(dom.Dc, cur_cred ?? ok_creds));
                            else
                                PolicyManagerWindowsService.GetLog().Trace("GetDomainMappingTable {1}: Dublicate:{0}", dom.Domain.ToLower(), dom.DomainSID);
                        }
                    }
                }
            }
            // May be empty; callers must handle a missing key.
            return result;
        }

        /// <summary>
        /// returns true if given user is self service enrolled
        /// </summary>
        /// <param name="sourceUserDN">active directory distingushed name such a CN=U12 doc2,OU=DomainUsers,DC=demo,DC=dom</param>
        /// <returns></returns>
        public bool IsSelfServiceUserEnrolled(string sourceUserDN)
        {
            // The initiator SID, not the DN, identifies the object that is read later; the DN only
            // selects the domain entry.
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            var initiatorSid = execOpCtx.InitiatorSid;
            bool succ = false;

            // A missing DN or unknown caller is treated as not enrolled rather than as an error.
            if (string.IsNullOrWhiteSpace(sourceUserDN) || initiatorSid == null)
            {
                return false;
            }

            PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled DN>>:{0}", sourceUserDN);
            PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled SID>>:{0}", initiatorSid.ToString());

            //DistinguishedUserName is not a reliable source for domain a user belongs to
            //Instead just use everything after first dc= fragment
            string usDomainNc = string.Empty;

            sourceUserDN = sourceUserDN.Trim();
            // Everything from the first "dc=" onward is kept, so "CN=U12
            // doc2,OU=DomainUsers,DC=demo,DC=dom" gives "DC=demo,DC=dom". A DN with no "dc=" part
            // returns false.
            int ind_dc = sourceUserDN.IndexOf("dc=", StringComparison.OrdinalIgnoreCase);
            if(ind_dc >= 0)
            {
                usDomainNc = sourceUserDN.Substring(ind_dc);
            }

            if (string.IsNullOrWhiteSpace(usDomainNc))
            {
                return false;
            }

            // Lowercased so it can match the lowercased keys of the domain mapping table.
            usDomainNc = usDomainNc.ToLower();


            Dictionary<string, KeyValuePair<string, PSCredential>> domMap = GetDomainMappingTable();
            KeyValuePair<string, PSCredential> dnd = new KeyValuePair<string, PSCredential>(String.Empty, null);

            string domCtrl = string.Empty;
            // When there is no match, dnd keeps an empty server and null credentials, so the bind
            // path has no server part and the process's own identity is used.
            if (domMap.ContainsKey(usDomainNc))
            {
                dnd = domMap[usDomainNc];
                // A mapped controller name such as "dc01" becomes the prefix "dc01/" of the LDAP
                // path; an empty name adds nothing.
                domCtrl = string.IsNullOrWhiteSpace(dnd.Key) ? string.Empty : string.Format("{0}/", dnd.Key);

            }
            string sid = execOpCtx.InitiatorSid.Value;
            string path = $"LDAP://{domCtrl}<SID={sid}>";
            try
            {
                PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolledBind Path: {0}", path);
                using (var entry = new DirectoryEntry(path))
                {
                    // Explicit credentials are set only when both a user name and a password are
                    // present; otherwise the bind runs as the service account.
                    if (dnd.Value != null && !string.IsNullOrWhiteSpace(dnd.Value.UserName) && dnd.Value.Password != null)
                    {
                        entry.Username = dnd.Value.UserName;
                        PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolledBind UserName: {0}", entry.Username);
                        entry.Password = Misc.SExt.ToInsecureStr(dnd.Value.Password);
                    }

                    // The following RefreshCache performs the actual bind and loads only
                    // accountNameHistory; bind, lookup or permission failures surface there as
                    // exceptions caught below.
                    PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled curValue >RefreshCache");
                    //Bind
                    entry.RefreshCache(new string[] { "accountNameHistory" });
                    PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled curValue >RefreshCache");
                    PropertyValueCollection pvc = entry.Properties["accountNameHistory"];

                    // A null collection means the caller is reported as not enrolled.
                    if (pvc == null)
                    {
                        PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled curValue >accountNameHistory: null");
                        return false;
                    }

                    //tag state
                    foreach (string item in pvc)
                    {
                        // Every value is logged, and the loop continues after a match; one value
                        // containing the "<cyverexSSTag data=" marker is enough to return true.
                        PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled curValue >accountNameHistory: {0}", item ?? string.Empty);

                        //return true, if one of it is proxy record
                        if (!string.IsNullOrWhiteSpace(item) && item.IndexOf("<cyverexSSTag data=") != -1)
                        {
                            succ = true;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure is traced and the method returns succ, which is false unless a
                // tagged value was already found.
                PolicyManagerWindowsService.GetLog().Trace(ex, "IsSelfServiceUserEnrolled");
            }

            PolicyManagerWindowsService.GetLog().Trace("IsSelfServiceUserEnrolled<<, Val:{0}", succ);
            return succ;
        }

        public WebCommandResults RunReusableActionRuleSS(List<ExtSetVal> parameters, RuleExecutionContext context)
        {
            // The rule to run is fixed here and is not taken from the parameters.
            Guid triggerRuleId = Misc.SharedGuids.SelfServicePasswordSelfServiceEnrollmentDetailsRuleId;

            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();

            // A null list is replaced so that identity parameters can be added and lookups below
            // need no null checks.
            if (parameters == null)
            {
                parameters = new List<ExtSetVal>();
            }

            // Adds the caller's identity values from the execution context to the parameter list
            // passed to the rule.
            SetIdentityParameters(parameters, execOpCtx, false, true);

            if (parameters != null)
            {
                // When GCManagedViewID is given, the caller must be allowed to execute that view;
                // new Guid throws a FormatException for text that is not a GUID.
                var managedViewIdESV = parameters.Find(l => l.Id == "GCManagedViewID");

                if (managedViewIdESV != null && !string.IsNullOrWhiteSpace(managedViewIdESV.Val))
                {
                    Guid managedWebViewId = new Guid(managedViewIdESV.Val);
                    if (!this.CanExecuteRule(managedWebViewId))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[Error]RunReusableActionRule Access Denied GCManagedWebViewId>> RuleId:{0}, Initiator:{1}", managedViewIdESV.Val, execOpCtx.InitiatorSid);
                        throw new FaultException(Resource.Error_AccessDenied);
                    }
                }

                // CyverexWebViewId gets the same check independently, so a request naming both
                // views must pass both.
                var webViewIdESV = parameters.Find(l => l.Id == "CyverexWebViewId");
                if (webViewIdESV != null && !string.IsNullOrWhiteSpace(webViewIdESV.Val))
                {
                    Guid execMenuItemId = new Guid(webViewIdESV.Val);
                    //if initiator has access to this execMenuItemId then return metadata for that rule
                    if (!this.CanExecuteRule(execMenuItemId))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("[Error]RunReusableActionRule Access Denied CyverexWebViewId>> RuleId:{0}, Initiator:{1}", webViewIdESV.Val, execOpCtx.InitiatorSid);
                        throw new FaultException(Resource.Error_AccessDenied);
                    }
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule>>, RuleId:{0}", triggerRuleId.ToString());
            string initiator = execOpCtx.InitiatorName;

            //get rule for reading
            PSQueryPolicyRule policyRule = this.GetRule(triggerRuleId) as PSQueryPolicyRule;

            // A rule that is missing or is not a PSQueryPolicyRule is reported as access denied.
            if (policyRule == null)
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule>>, RuleId:{0}, Initiator:{1}", triggerRuleId.ToString(), initiator);
            // Runs the rule synchronously with the enriched parameters, the caller's execution
            // context and the initiator name, and returns its web command results directly.
            var res = _ruleManager.ExecuteWebSyncPolicyRule(new PolicyTask(policyRule, false, initiator) { Parameters = parameters, ExecutionContext = context, ExecutionOpContext = execOpCtx });

            PolicyManagerWindowsService.GetLog().Trace("RunReusableActionRule<<, RuleId:{0}", triggerRuleId.ToString());

            return res;
        }

        public List<RoleData> ListRoles()
        {
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            string initiator = execOpCtx.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("ListRoles>> Initiator:{0}", initiator);

            // Returns the role list read from the database manager; the initiator name is only
            // logged.
            List<RoleData> list = _ruleManager.DbManager.GetRoles();

            PolicyManagerWindowsService.GetLog().Trace("ListRoles<<");
            return list;
        }

        public List<SubscriberInfo> GetSubscribersInfo()
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetSubscribersInfo>>");
            // Requires the Administrator flag and reads the subscriber list with false as the only
            // argument.
            List<SubscriberInfo> replicationSettings = _ruleManager.DbManager.GetSubscribersInfo(false);
            PolicyManagerWindowsService.GetLog().Trace("GetSubscribersInfo<<");

            return replicationSettings;
        }

        public string GetServerId()
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetServerId>>");
            // Returns the server id stored by the database manager; ExportKey embeds the same id.
            string id = _ruleManager.DbManager.GetServerId();
            PolicyManagerWindowsService.GetLog().Trace("GetServerId<<");

            return id;
        }

        public ConnectedServerInfo GetServerInfo()
        {
            CheckInitialization();

            PolicyManagerWindowsService.GetLog().Trace("GetServerInfo>>");
            var FQDN = DbManager.GetFQDN();
            var IPAddress = DbManager.GetLocalIPAddress();
            // The version reported is the file version of the running assembly, read from its
            // location on disk.
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            PolicyManagerWindowsService.GetLog().Trace("GetServerInfo Fqdn:{0} Ip:{1}", FQDN, IPAddress, version.FileVersion.ToString());

            ConnectedServerInfo info = new ConnectedServerInfo();
            info.Fqdn = FQDN;
            info.IpAddress = IPAddress;
            info.Version = version.FileVersion.ToString();

            PolicyManagerWindowsService.GetLog().Trace("GetServerInfo<<");

            return info;
        }

        public byte[] GetReplicationChanges(byte[] subscriberState, string subscriberId, string subscriberName)
        {
            CheckInitialization();
            // The legacy call without a subscriber version always fails, and its message includes
            // the current replication version.
            throw new FaultException(string.Format(Resource.LegacySubscriberError, ReplicationHelper.GetCurrentVersion()));
        }
        public byte[] GetReplicationChangesEx(byte[] subscriberState, string subscriberId, string subscriberName, string subscriberVersion)
        {
            CheckInitialization();

            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            // Access is required to proceed
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            // Rejects subscribers whose version differs before any changes are processed.
            ReplicationHelper.EnsureSubscriberTheSameVersion(subscriberVersion);

            string ipAddress = execOpCtx.InitiatorIpAddress;
            PolicyManagerWindowsService.GetLog().Trace("GetReplicationChanges>>");
            var replicationManager = new Cyverex.PolicyManager.Replication.ReplicationManager();
            // A new ReplicationManager is created for each call and receives the caller's IP
            // address along with the subscriber's state, id and name.
            var result = replicationManager.ProcessReplicationChanges(_ruleManager.DbManager, subscriberState, subscriberId, subscriberName, ipAddress);
            PolicyManagerWindowsService.GetLog().Trace("GetReplicationChanges<<");

            return result;
        }

        public List<AdvPv> ExecuteOnPublisher(string subscriberId, string subscriberName, string operation, List<AdvPv> parameters)
        {
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            // Access is required to proceed
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("ExecuteOnPublisher>>");
            // Delegates the named operation with its parameters to the rule manager after the
            // Administrator check.
            var result = _ruleManager.ExecuteOnPublisher(subscriberId, subscriberName, operation, parameters);
            PolicyManagerWindowsService.GetLog().Trace("ExecuteOnPublisher<<");

            return result;
        }

        public ReplicationRoleEnum GetReplicationRole(bool throwErrorIfNotPublisher)
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_ConfigureReplicationAccessDenied);
            }

            PolicyManagerWindowsService.GetLog().Trace("GetReplicationRole>>");
            ReplicationRoleEnum role = _ruleManager.DbManager.GetReplicationRole();
            // When throwErrorIfNotPublisher is set, any role other than Publisher ends the call
            // with a fault instead of returning the role.
            if (throwErrorIfNotPublisher && role != ReplicationRoleEnum.Publisher)
            {
                throw new FaultException(Resource.Error_ConfigureReplicationNotPublisher);
            }
            PolicyManagerWindowsService.GetLog().Trace("GetReplicationRole<<");

            return role;
        }

        public string InstallUserName()
        {
            string iden = string.Empty;
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            var roles = _ruleManager.DbManager.GetIuRoles();
            // A name is returned only for exactly one install-user role with exactly one
            // definition holding exactly one trustee object; any other shape yields an empty
            // string.
            if (roles != null && roles.Count == 1 && roles[0].RoleDefinition != null && roles[0].RoleDefinition.Count == 1 && roles[0].RoleDefinition[0].TrusteesRule != null
                && roles[0].RoleDefinition[0].TrusteesRule.Objects != null && roles[0].RoleDefinition[0].TrusteesRule.Objects.Count == 1)
            {
                iden = roles[0].RoleDefinition[0].TrusteesRule.Objects[0].DisplayName;
            }


            return iden;
        }

        public bool UpdateRole(RoleData roleData)
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            string initiator = execOpCtx.InitiatorName;
            PolicyManagerWindowsService.GetLog().Trace("ListRoles>>Initiator:{0}", initiator);

            // The roles cache of the rules manager is cleared after the database update so later
            // role lookups reload from the database.
            bool result = _ruleManager.DbManager.UpdateRole(roleData);
            this._ruleManager.RolesManager.ClearCache();
            PolicyManagerWindowsService.GetLog().Trace("ListRoles<<");

            return result;
        }

        /// <summary>
        /// Returns stack of two generic extensions and inherited extensions from role
        /// </summary>
        /// <returns></returns>
        public UserResourcesAccessList GetResourcesAccessList()
        {
            CheckInitialization();
            PolicyManagerWindowsService.GetLog().Trace("GetResourcesAccessList>>");
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();

            // ToList copies the allowed rules and extensions, so adding generic extensions below
            // does not change the lists held by the execution context.
            var result = new UserResourcesAccessList
            {
                RoleType = execOpCtx.AccessList.RoleType,
                AllowedRules = execOpCtx.AccessList.AllowedRules.ToList(),
                AllowedExtensions = execOpCtx.AccessList.AllowedExtensions.ToList(), //list of strings
                AllowedRulesRestrcitions = execOpCtx.AccessList.AllowedRulesRestrcitions
            };

            // Generic extensions are always added, without duplicates, whatever the caller's role
            // allows.
            foreach (string item in ExtensionHelpers.GenericExtensions)
            {
                if (!result.AllowedExtensions.Contains(item))
                {
                    result.AllowedExtensions.Add(item);
                }
            }

            PolicyManagerWindowsService.GetLog().Trace("GetResourcesAccessList>>");

            return result;
        }

        /// <summary>
        /// Returns encrypted string with management server id, name and encryption key
        /// </summary>
        /// <returns></returns>
        public string ExportKey(string password)
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            string serverId = _ruleManager.DbManager.GetServerId();
            var repSettings = _ruleManager.DbManager.GetReplicationSettings(false);
            // Builds "@~serverId~serverName~base64Key", with "_" when no server name is set so the
            // text always has four '~'-separated fields, then protects it with a value derived
            // from the password.
            var result = DiffieHellman.EcDiffieHellmanP($"@~{serverId}~{repSettings.ServerName ?? "_"}~{Convert.ToBase64String(DbManager.GetEk())}", Misc.SExt.ToSecureStr(DiffieHellman.DcDiffieHellman(password)));
            return result;
        }

        /// <summary>
        /// Returns queue for Status dialog
        /// </summary>
        /// <returns></returns>
        public List<QueueInfo> GetQueue()
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();

            // Returns the rule manager's queue after the initialization check.
            return _ruleManager.GetQueue();
        }

        public void TerminateSessionExecution(System.Guid sessionId)
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            // Administrators only; the rule manager is asked to stop the session with this id.
            this._ruleManager.TerminateSessionExecution(sessionId);
        }

        public List<ScheduledRulesInfo> GetScheduled()
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            // Returns the rule manager's scheduled rules after the initialization check.
            return this._ruleManager.GetScheduled();
        }

        public ServiceActionRequiredInfo GetServiceActionRequiredInfo(bool includeHeavy, string tag)
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            // Administrators only; includeHeavy and tag are passed through unchanged to the rule
            // manager.
            return _ruleManager.GetServiceActionRequiredInfo(includeHeavy, tag);
        }

        public string CheckWarrnings()
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            // Returns the rule manager's warning text after the initialization check.
            return _ruleManager.CheckWarrnings();
        }

        /// <summary>
        /// Set encryption key
        /// </summary>  
        /// <returns></returns>
        public bool ImportKey(string key, string password)
        {
            CheckInitialization();
            var execOpCtx = ExecutionOperationContext.GetExecutionOperationContext();
            if (!execOpCtx.AccessList.RoleType.HasFlag(RoleTypeEnum.Administrator))
            {
                throw new FaultException(Resource.Error_AccessDenied);
            }

            try
            {
                // Reverses ExportKey: the same password derivation is used to decode the key text
                // back to "@~id~name~key".
                string res = DiffieHellman.DcDiffieHellmanP(key, Misc.SExt.ToSecureStr(DiffieHellman.DcDiffieHellman(password)));
                string[] marker = res.Split('~');
                // The decoded text must split into exactly four parts starting with "@"; a wrong
                // password or damaged key text fails here.
                if (marker.Count() != 4 || marker[0] != "@")
                {
                    PolicyManagerWindowsService.GetLog().Trace("ImportKey>>1");
                    throw new FaultException(Resource.Error_Key);
                }

                // Opens or creates the product's Configuration key under HKEY_LOCAL_MACHINE, which
                // needs write access to that hive.
                RegistryKey reg_main = Registry.LocalMachine.CreateSubKey($"Software\\Cyverex\\{PolicyManagerWindowsService.AssemblyProduct}\\Configuration\\");
                if (reg_main == null)
                {
                    PolicyManagerWindowsService.GetLog().Trace("ImportKey>>2");
                    throw new FaultException(Resource.Error_Key);
                }
                // The fourth field is the base64 key; it is decoded and protected for this machine
                // before it is stored in memory and in the registry.
                byte[] ek = Misc.DataProtector.ProtectLocalDataByte(System.Convert.FromBase64String(marker[3]));
                
                //Set encryption key
                DbManager.Ek = ek;
                reg_main.SetValue("EncryptKey", ek);
                // Reads the value back right away and compares it byte by byte, so a write that
                // did not persist is reported as a key error.
                var buf = (byte[])reg_main.GetValue("EncryptKey", null); //Immediate check
                if (!ek.SequenceEqual(buf))
                {
                    PolicyManagerWindowsService.GetLog().Trace("ImportKey>>3");
                    throw new FaultException(Resource.Error_Key);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the faults thrown above, is turned into the same
                // Error_Key fault; the details appear only in the trace log.
                PolicyManagerWindowsService.GetLog().Trace(ex, "ImportKey>>");
                throw new FaultException(Resource.Error_Key);
            }

            // Reached only when the key was stored and verified; all failures throw instead of
            // returning false.
            return true;
        }

        #endregion
    }
}
