/*
 * Typed WCF client proxies, one per service contract, each deriving from ClientBase<T> (or
 * DuplexClientBase<T> for the event contract) and implementing that same contract interface, so
 * callers can hold either the proxy or the interface. Every operation forwards its arguments
 * unchanged to the base Channel property and returns the service's reply as is. The base class
 * creates and opens that channel on first access, using the binding and address chosen at
 * construction. Constructors differ only in where the endpoint comes from: named configuration, an
 * explicit binding and address, or BindingFactory given an endpoint type, server and port.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using Cyverex.PolicyManager.Common.Misc;
using Cyverex.PolicyManager.Common.Security;

namespace Cyverex.PolicyManager.Common.Proxies
{
    /// <summary>
    /// Proxy for IIdentityProvider; both operations take one string and return one string from the
    /// service, with no local checks, so null or empty input reaches the service unchanged.
    /// </summary>
    public class IdentityProviderClient : ClientBase<IIdentityProvider>, IIdentityProvider, IAdminPrincipalClient
    {
        
        /// <summary>
        /// With no arguments, ClientBase looks up the client endpoint for this contract in the
        /// application configuration, and creating the proxy throws if none is configured or if
        /// several are configured with none singled out.
        /// </summary>
        public IdentityProviderClient()
        {
        }

        /// <summary>
        /// endpointConfigurationName picks one named client endpoint element for this contract from
        /// configuration, and that element supplies both the binding and the address.
        /// </summary>
        public IdentityProviderClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        /// <summary>
        /// The string address replaces the configured address while the binding still comes from
        /// the named configuration element; the string must parse as a URI or the constructor
        /// throws.
        /// </summary>
        public IdentityProviderClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        /// <summary>
        /// Same as the string overload, but takes a ready EndpointAddress, which can carry identity
        /// and headers as well as the URI.
        /// </summary>
        public IdentityProviderClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        /// <summary>
        /// Bypasses configuration entirely: the caller supplies both the binding and the address,
        /// and nothing is read from the configuration file.
        /// </summary>
        public IdentityProviderClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        /// <summary>
        /// Builds the endpoint in code. The same EndpointType value goes to BindingFactory once for
        /// the binding and once, with server and port, for the address, and both factory calls run
        /// before the base constructor.
        /// </summary>
        public IdentityProviderClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        /// <summary>
        /// Required by IAdminPrincipalClient; callers set it, but no method in this class reads it
        /// or adds it to the calls shown here.
        /// </summary>
        public AdminPrincipal AdminPrincipal { get; set; }
        public string ResolveIdentity(string serializedIdentity)
        {
            // Channel is created and opened on first access, so the first call on a new proxy also
            // pays for connection setup. A communication failure can fault the proxy, after which
            // it must be aborted and replaced rather than reused.
            return base.Channel.ResolveIdentity(serializedIdentity);
        }
        
        public string ResolveM365Identity(string accessToken)
        {
            // The access token is forwarded as an ordinary string argument, and this proxy does
            // not inspect, trim or cache it.
            return base.Channel.ResolveM365Identity(accessToken);
        }
    }
    
    /// <summary>
    /// Proxy for IM365ConfigurationProvider. Each call carries an M365ConfigureStep value together
    /// with the token and credentials, and the proxy keeps no state between calls, so every step
    /// must resend everything the service needs.
    /// </summary>
    public class M365ConfigurationProviderClient : ClientBase<IM365ConfigurationProvider>, IM365ConfigurationProvider, IAdminPrincipalClient
    {
        
        public M365ConfigurationProviderClient()
        {
        }

        public M365ConfigurationProviderClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public M365ConfigurationProviderClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public M365ConfigurationProviderClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public M365ConfigurationProviderClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        /// <summary>
        /// Same endpoint construction as the other factory constructors; server and port only reach
        /// GetEndpointAddress, so they change the address but never the binding.
        /// </summary>
        public M365ConfigurationProviderClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public string ConfigureM365(M365ConfigureStep step, string accessToken, string upn, string password)
        {
            // upn and password travel as plain operation parameters, so how they are protected on
            // the wire depends on the security of the binding picked at construction.
            return base.Channel.ConfigureM365(step, accessToken, upn, password);
        }
    }
    
    /// <summary>
    /// Proxy for IOktaIntegrationProvider with one parameterless operation that returns an
    /// OktaSettings object.
    /// </summary>
    public class OktaIntegrationProviderClient : ClientBase<IOktaIntegrationProvider>, IOktaIntegrationProvider, IAdminPrincipalClient
    {
        
        public OktaIntegrationProviderClient()
        {
        }

        public OktaIntegrationProviderClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public OktaIntegrationProviderClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public OktaIntegrationProviderClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public OktaIntegrationProviderClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public OktaIntegrationProviderClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public OktaSettings GetSettings()
        {
            // The returned OktaSettings is a new object deserialized from the reply, so changing
            // it locally changes nothing on the service.
            return base.Channel.GetSettings();
        }
    }
    
    /// <summary>
    /// Proxy for IReplication. It mixes replication status reads, change transfer as opaque byte
    /// arrays, remote execution on a publisher and high-availability operations, and each one is a
    /// single round-trip.
    /// </summary>
    public class ReplicationClient : ClientBase<IReplication>, IReplication, IAdminPrincipalClient
    {
        
        public ReplicationClient()
        {
        }

        public ReplicationClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public ReplicationClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ReplicationClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ReplicationClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public ReplicationClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public List<SubscriberInfo> GetSubscribersInfo()
        {
            return base.Channel.GetSubscribersInfo();
        }
        
        /// <summary>
        /// throwErrorIfNotPublisher is only passed through; the service decides whether to fault or
        /// to return a role value, and a service fault surfaces here as an exception from the
        /// channel call.
        /// </summary>
        public ReplicationRoleEnum GetReplicationRole(bool throwErrorIfNotPublisher)
        {
            return base.Channel.GetReplicationRole(throwErrorIfNotPublisher);
        }
        
        public string GetServerId()
        {
            return base.Channel.GetServerId();
        }
        
        public ConnectedServerInfo GetServerInfo()
        {
            return base.Channel.GetServerInfo();
        }
        
        /// <summary>
        /// subscriberState and the reply are opaque byte arrays that the proxy neither reads nor
        /// validates; a large payload is bounded by the binding's message size and array quotas.
        /// </summary>
        public byte[] GetReplicationChanges(byte[] subscriberState, string subscriberId, string subscriberName)
        {
            return base.Channel.GetReplicationChanges(subscriberState, subscriberId, subscriberName);
        }
        
        /// <summary>
        /// Same call shape as GetReplicationChanges plus subscriberVersion; the contract exposes
        /// both operations, and the caller chooses which one to invoke.
        /// </summary>
        public byte[] GetReplicationChangesEx(byte[] subscriberState, string subscriberId, string subscriberName, string subscriberVersion)
        {
            return base.Channel.GetReplicationChangesEx(subscriberState, subscriberId, subscriberName, subscriberVersion);
        }
        
        /// <summary>
        /// operation is a string sent as given and parameters is a list of AdvPv; the reply list is
        /// a freshly deserialized copy, not the list that was passed in.
        /// </summary>
        public List<AdvPv> ExecuteOnPublisher(string subscriberId, string subscriberName, string operation, List<AdvPv> parameters)
        {
            return base.Channel.ExecuteOnPublisher(subscriberId, subscriberName, operation, parameters);
        }

        public TestDbConnectionResult TestDbConnection(HighAvailabilitySettings settings, DbTestScenariousFlagsEnum scenario)
        {
            return base.Channel.TestDbConnection(settings, scenario);
        }

        /// <summary>
        /// InitHAOperation and GetHAOperationStatus are separate round-trips, and status is looked
        /// up by a Guid alone, so this proxy keeps no record of operations it started.
        /// </summary>
        public Replication.HAOperationresult InitHAOperation(Replication.HAOperationContext context)
        {
            return base.Channel.InitHAOperation(context);
        }

        public Replication.HAOperation GetHAOperationStatus(System.Guid operationId)
        {
            return base.Channel.GetHAOperationStatus(operationId);
        }
    }
    
    /// <summary>
    /// Proxy for IActivationManager. Both operations return only a bool, so a false reply carries
    /// no reason, while a service fault arrives as an exception instead.
    /// </summary>
    public class ActivationManagerClient : ClientBase<IActivationManager>, IActivationManager, IAdminPrincipalClient
    {
        
        public ActivationManagerClient()
        {
        }

        public ActivationManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public ActivationManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ActivationManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ActivationManagerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public ActivationManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public bool ApplyCode(string code)
        {
            return base.Channel.ApplyCode(code);
        }
        
        public bool ShowActivate()
        {
            return base.Channel.ShowActivate();
        }

        public AdminPrincipal AdminPrincipal { get; set; }
    }
    
    /// <summary>
    /// Proxy for IRolesManager: list the roles, update one role, and read an install user name,
    /// each as one round-trip.
    /// </summary>
    public class RolesManagerClient : ClientBase<IRolesManager>, IRolesManager, IAdminPrincipalClient
    {
        
        public RolesManagerClient()
        {
        }

        public RolesManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public RolesManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public RolesManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public RolesManagerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public RolesManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public List<RoleData> ListRoles()
        {
            return base.Channel.ListRoles();
        }
        
        /// <summary>
        /// UpdateRole sends the whole RoleData object; the bool reply is the service's answer, and
        /// the proxy does not read the role back afterwards.
        /// </summary>
        public bool UpdateRole(RoleData roleData)
        {
            return base.Channel.UpdateRole(roleData);
        }

        public string InstallUserName()
        {
            return base.Channel.InstallUserName();
        }
    }
    
    /// <summary>
    /// Proxy for IRunHistoryManager, covering history queries, report and XSLT retrieval, a login
    /// record and deletions; every call is a separate round-trip with no client-side caching.
    /// </summary>
    public class RunHistoryManagerClient : ClientBase<IRunHistoryManager>, IRunHistoryManager, IAdminPrincipalClient
    {
        
        public RunHistoryManagerClient()
        {
        }

        public RunHistoryManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public RunHistoryManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public RunHistoryManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public RunHistoryManagerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public RunHistoryManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        /// <summary>
        /// limit is forwarded as given, and zero or negative values are not checked here.
        /// </summary>
        public List<RunHistoryRecord> GetRecords(int limit)
        {
            return base.Channel.GetRecords(limit);
        }
        
        /// <summary>
        /// DateTime values cross the wire with their DateTimeKind, so from and to should be passed
        /// in the Kind the service works with, or the range can shift by the time zone offset.
        /// </summary>
        public List<RunHistoryRecord> GetRecordsRange(System.DateTime from, System.DateTime to, int limit)
        {
            return base.Channel.GetRecordsRange(from, to, limit);
        }
        
        public List<TimeSavingRecord> GetTimeSaveRecordsRange(DashboardReportTypeEnum type, string tag)
        {
            return base.Channel.GetTimeSaveRecordsRange(type, tag);
        }
        
        public List<RunHistoryRecord> GetRecordsForRule(System.Guid ruleId)
        {
            return base.Channel.GetRecordsForRule(ruleId);
        }
        
        public string GetObjectHistoryHTML(string objectId, bool userActivity)
        {
            return base.Channel.GetObjectHistoryHTML(objectId, userActivity);
        }
        
        public DownloadReportAnswer DownloadReport(DownloadReportQuery query)
        {
            return base.Channel.DownloadReport(query);
        }
        
        /// <summary>
        /// A void operation still waits for the service's reply unless the contract marks it
        /// one-way, and a fault becomes an exception here.
        /// </summary>
        public void AddWebLoginRecord()
        {
            base.Channel.AddWebLoginRecord();
        }
        
        public List<ChangesRecord> GetObjectHistory(string objectId, bool userActivity)
        {
            return base.Channel.GetObjectHistory(objectId, userActivity);
        }
        
        public bool DeleteRecord(long id)
        {
            return base.Channel.DeleteRecord(id);
        }
        
        /// <summary>
        /// The parameter named id holds a list of ids; an empty list is sent as is.
        /// </summary>
        public bool DeleteRecords(List<long> id)
        {
            return base.Channel.DeleteRecords(id);
        }
        
        public bool DeleteAll()
        {
            return base.Channel.DeleteAll();
        }
        
        /// <summary>
        /// Both XSLT operations return the stylesheet as a string, and applying it is left to the
        /// caller.
        /// </summary>
        public string GetReportXSLT()
        {
            return base.Channel.GetReportXSLT();
        }
        
        public string GetChangeHistoryXSLT()
        {
            return base.Channel.GetChangeHistoryXSLT();
        }
        
        public List<ChangesRecord> GetChangeHistoryRecords(int count)
        {
            return base.Channel.GetChangeHistoryRecords(count);
        }
    }
    
    /// <summary>
    /// Proxy for ILicensesInfo; SetupLicense sends the license text as a string and returns the
    /// service's bool without interpreting it.
    /// </summary>
    public class LicensesInfoClient : ClientBase<ILicensesInfo>, ILicensesInfo, IAdminPrincipalClient
    {
        
        public LicensesInfoClient()
        {
        }

        public LicensesInfoClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public LicensesInfoClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public LicensesInfoClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public LicensesInfoClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public LicensesInfoClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public List<LicenseExtensionInfo> GetLicensesInfo()
        {
            return base.Channel.GetLicensesInfo();
        }
        
        public bool SetupLicense(string license)
        {
            return base.Channel.SetupLicense(license);
        }
        
        public bool IsFreewareMode()
        {
            return base.Channel.IsFreewareMode();
        }
    }
    
    /// <summary>
    /// Proxy for IExtensionsManager. GetExtensionsData returns deserialized copies, so edits take
    /// effect on the service only when sent back through SaveExtensionsData.
    /// </summary>
    public class ExtensionsManagerClient : ClientBase<IExtensionsManager>, IExtensionsManager, IAdminPrincipalClient
    {
        
        public ExtensionsManagerClient()
        {
        }

        public ExtensionsManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public ExtensionsManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ExtensionsManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ExtensionsManagerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public ExtensionsManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public List<ExtensionContentData> GetExtensionsData()
        {
            return base.Channel.GetExtensionsData();
        }
        
        public bool SaveExtensionsData(ExtensionContentData extData)
        {
            return base.Channel.SaveExtensionsData(extData);
        }
        
        public string CreateEmptyExtensionData(ExtensionContentData extData)
        {
            return base.Channel.CreateEmptyExtensionData(extData);
        }
        
        /// <summary>
        /// Returns nothing, so a caller learns of success only from the absence of an exception.
        /// </summary>
        public void EnforceReloadExtensions()
        {
            base.Channel.EnforceReloadExtensions();
        }

        public string GetRawCredentials(string epwd)
        {
            return base.Channel.GetRawCredentials(epwd);
        }

        public AdminPrincipal AdminPrincipal { get; set; }
    }
    
    /// <summary>
    /// Proxy for IModulesManager, grouping module listing, command definitions, debug-log control
    /// and the design-mode and session-termination switches.
    /// </summary>
    public class ModulesManagerClient : ClientBase<IModulesManager>, IModulesManager, IAdminPrincipalClient
    {
        
        public ModulesManagerClient()
        {
        }

        public ModulesManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public ModulesManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ModulesManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ModulesManagerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public ModulesManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public List<PmExtension> GetModules()
        {
            return base.Channel.GetModules();
        }
        
        /// <summary>
        /// errorInfo is filled from the same reply message as the returned list; if the call
        /// throws, the caller receives neither value.
        /// </summary>
        public List<ComInfo> GetCommandsDef(bool getDefault, out string errorInfo)
        {
            return base.Channel.GetCommandsDef(getDefault, out errorInfo);
        }
        
        public DebugLogResult IsDebugLogEnabled()
        {
            return base.Channel.IsDebugLogEnabled();
        }
        
        /// <summary>
        /// Paired with IsDebugLogEnabled: this call sets the state and that one reads it back.
        /// clearPreviousLog and logLevel are forwarded as given, with no check of the level string
        /// here.
        /// </summary>
        public bool EnableDisableDebugLog(bool enable, bool clearPreviousLog, string logLevel)
        {
            return base.Channel.EnableDisableDebugLog(enable, clearPreviousLog, logLevel);
        }
        
        public bool IsDesignModeEnabled()
        {
            return base.Channel.IsDesignModeEnabled();
        }
        
        /// <summary>
        /// Each Is... query has a matching EnableDisable... setter that takes the new state, and
        /// the bool reply comes from the service.
        /// </summary>
        public bool EnableDisableDesignMode(bool enable)
        {
            return base.Channel.EnableDisableDesignMode(enable);
        }
        
        public bool IsTerminationEnabled()
        {
            return base.Channel.IsTerminationEnabled();
        }
        
        public bool EnableDisableSessionTermination(bool enable)
        {
            return base.Channel.EnableDisableSessionTermination(enable);
        }
        
        public string GetDebugLogPath()
        {
            return base.Channel.GetDebugLogPath();
        }
        
        public DebugLogInfo GetDebugLogInfo()
        {
            return base.Channel.GetDebugLogInfo();
        }
        
        public bool SendDebugLogData(SendDebugLogData sendData)
        {
            return base.Channel.SendDebugLogData(sendData);
        }
        
        /// <summary>
        /// logFile is sent unchanged, and the whole DownloadDebugLog reply arrives in one message,
        /// so its size is bounded by the binding's quotas.
        /// </summary>
        public DownloadDebugLog DownloadLog(string logFile)
        {
            return base.Channel.DownloadLog(logFile);
        }
        
        public bool ClearLogs()
        {
            return base.Channel.ClearLogs();
        }
    }
    
    /// <summary>
    /// Proxy for ISessionControl. PrepareSession, DoAction, FreeSession and the others all go over
    /// the one channel this proxy owns, so with a sessionful binding the service sees them as one
    /// session.
    /// </summary>
    public class SessionClient : ClientBase<ISessionControl>, ISessionControl, IAdminPrincipalClient
    {
        
        public SessionClient()
        {
        }

        public SessionClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public SessionClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SessionClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SessionClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public SessionClient(EndpointType type, string server, int port) 
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public SessionSimpleAnwser PrepareSession(InitSessionInfo initInfo)
        {
            return base.Channel.PrepareSession(initInfo);
        }
        
        /// <summary>
        /// InstanceId is sent with each action, but the proxy does not remember it, so the caller
        /// must keep the value and resend it.
        /// </summary>
        public SessionAnwser DoAction(ActionCommandEnum action, PolicyTaskInfo actionInfo, System.Guid InstanceId)
        {
            return base.Channel.DoAction(action, actionInfo, InstanceId);
        }
        
        /// <summary>
        /// Unlike DoAction, this call takes no instance id and returns no answer.
        /// </summary>
        public void DoLongAction(ActionCommandEnum action, PolicyTaskInfo actionInfo)
        {
            base.Channel.DoLongAction(action, actionInfo);
        }
        
        public void ResetCache(ResetCacheEnum type)
        {
            base.Channel.ResetCache(type);
        }
        
        public bool FreeSession()
        {
            return base.Channel.FreeSession();
        }
        
        public bool Exit()
        {
            return base.Channel.Exit();
        }
    }
    
    /// <summary>
    /// Despite the name, this is an ordinary request-reply ClientBase rather than a duplex client:
    /// the caller invokes ISessionCallbackControl on a remote host like any other contract.
    /// </summary>
    public class SessionCallbackClient : ClientBase<ISessionCallbackControl>, ISessionCallbackControl, IAdminPrincipalClient
    {
        
        public SessionCallbackClient()
        {
        }

        public SessionCallbackClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public SessionCallbackClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SessionCallbackClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public SessionCallbackClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public SessionCallbackClient(EndpointType type, string server, int port) 
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public string Notify(System.Guid sessionId, SessionStatusNotificationEnum status, string tag)
        {
            return base.Channel.Notify(sessionId, status, tag);
        }
        
        /// <summary>
        /// GetAdCacheUsn returns a single long, while GetAdCache returns the whole nested
        /// dictionary; they are separate round-trips, so the cache can change between them.
        /// </summary>
        public long GetAdCacheUsn()
        {
            return base.Channel.GetAdCacheUsn();
        }
        
        public Dictionary<string, Dictionary<string, string>> GetAdCache()
        {
            return base.Channel.GetAdCache();
        }
        
        /// <summary>
        /// UpdateAdCache sends one dn with its dictionary, while UpdateSSCache sends a whole
        /// dictionary keyed by Guid; neither returns a value.
        /// </summary>
        public void UpdateAdCache(string dn, Dictionary<string, string> info)
        {
            base.Channel.UpdateAdCache(dn, info);
        }
        
        public Dictionary<System.Guid, SelfServiceItemCache> GetSSCache()
        {
            return base.Channel.GetSSCache();
        }
        
        public void UpdateSSCache(Dictionary<System.Guid, SelfServiceItemCache> info)
        {
            base.Channel.UpdateSSCache(info);
        }
        
        public void NextRuleRun(System.Guid sessionId, System.Guid ruleId, string ruleName)
        {
            base.Channel.NextRuleRun(sessionId, ruleId, ruleName);
        }
        
        /// <summary>
        /// The reply maps strings to bools, and the proxy does not check that its keys match the
        /// membership list it sent.
        /// </summary>
        public Dictionary<string, bool> ValidateRgMembership(System.Guid ruleId, List<string> membership)
        {
            return base.Channel.ValidateRgMembership(ruleId, membership);
        }
    }
    
    /// <summary>
    /// Proxy for IServiceInfo: mostly parameterless status reads, plus key export and import and a
    /// session termination call.
    /// </summary>
    public class ServiceInfoClient : ClientBase<IServiceInfo>, IServiceInfo, IAdminPrincipalClient
    {
        
        public ServiceInfoClient()
        {
        }

        public ServiceInfoClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public ServiceInfoClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ServiceInfoClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ServiceInfoClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public ServiceInfoClient(EndpointType type, string server, int port) 
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        public ServiceVersionInfo GetVersion()
        {
            return base.Channel.GetVersion();
        }
        
        public ServiceInfo GetServiceInfo()
        {
            return base.Channel.GetServiceInfo();
        }
        
        public UserResourcesAccessList GetResourcesAccessList()
        {
            return base.Channel.GetResourcesAccessList();
        }
        
        public List<PpObjVals> GetModulesInfo()
        {
            return base.Channel.GetModulesInfo();
        }
        
        /// <summary>
        /// The password here and in ImportKey, and the key string itself, travel as ordinary
        /// parameters under whatever security the binding provides.
        /// </summary>
        public string ExportKey(string password)
        {
            return base.Channel.ExportKey(password);
        }
        
        public bool ImportKey(string key, string password)
        {
            return base.Channel.ImportKey(key, password);
        }
        
        public string CheckWarrnings()
        {
            return base.Channel.CheckWarrnings();
        }
        
        public List<QueueInfo> GetQueue()
        {
            return base.Channel.GetQueue();
        }
        
        public List<ScheduledRulesInfo> GetScheduled()
        {
            return base.Channel.GetScheduled();
        }
        
        /// <summary>
        /// includeHeavy and tag are forwarded exactly as given, and the proxy adds no defaults.
        /// </summary>
        public ServiceActionRequiredInfo GetServiceActionRequiredInfo(bool includeHeavy, string tag)
        {
            return base.Channel.GetServiceActionRequiredInfo(includeHeavy, tag);
        }

        public List<InstallHistoryItem> GetInstallHistory()
        {
            return base.Channel.GetInstallHistory();
        }

        public void TerminateSessionExecution(System.Guid sessionId)
        {
             base.Channel.TerminateSessionExecution(sessionId);
        }
    }
    
    /// <summary>
    /// Duplex proxy for IEventSystem. Every constructor takes an InstanceContext that wraps the
    /// object receiving the service's callback calls, which is why there is no parameterless
    /// constructor.
    /// </summary>
    public class EventSystemClient : DuplexClientBase<IEventSystem>, IEventSystem, IAdminPrincipalClient
    {
        
        public EventSystemClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance)
        {
        }

        public EventSystemClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName)
        {
        }

        public EventSystemClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public EventSystemClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }

        public EventSystemClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress)
        {
        }
        
        /// <summary>
        /// Same factory-built endpoint as the other proxies, with the callback InstanceContext
        /// passed first; the binding BindingFactory returns for this type must support duplex
        /// communication, or creating the channel fails.
        /// </summary>
        public EventSystemClient(System.ServiceModel.InstanceContext callbackInstance, EndpointType type, string server, int port)
            : base(callbackInstance, BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        /// <summary>
        /// this.Channel is the same base Channel property. Callbacks arrive over this proxy's
        /// channel, so the proxy must stay open after Subscribe for them to keep coming.
        /// </summary>
        public void Subscribe()
        {
            this.Channel.Subscribe();
        }
        
        /// <summary>
        /// Closing the proxy also ends the callback channel; Unsubscribe is the explicit request
        /// sent to the service.
        /// </summary>
        public void Unsubscribe()
        {
            this.Channel.Unsubscribe();
        }

        public AdminPrincipal AdminPrincipal { get; set; }
    }
    
    /// <summary>
    /// Proxy for IWebThemeManager that stores and fetches images by file name as whole byte arrays.
    /// </summary>
    public class WebThemeManagerClient : ClientBase<IWebThemeManager>, IWebThemeManager, IAdminPrincipalClient
    {
        
        public WebThemeManagerClient()
        {
        }

        public WebThemeManagerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public WebThemeManagerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public WebThemeManagerClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public WebThemeManagerClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public WebThemeManagerClient(EndpointType type, string server, int port)
            : base(BindingFactory.GetBinding(type), BindingFactory.GetEndpointAddress(type, server, port))
        { }

        public AdminPrincipal AdminPrincipal { get; set; }
        /// <summary>
        /// content travels in a single message, so the image size is limited by the binding's
        /// message and array quotas.
        /// </summary>
        public bool AddImage(string fileName, byte[] content)
        {
            return base.Channel.AddImage(fileName, content);
        }
        
        public byte[] GetImage(string fileName)
        {
            return base.Channel.GetImage(fileName);
        }
    }
}
