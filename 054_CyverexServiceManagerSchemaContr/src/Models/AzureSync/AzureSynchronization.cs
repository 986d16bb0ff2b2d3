/*
 * Defines the schema for directory synchronization with Azure. An abstract managed-system base
 * holds the tenant and domains. Two concrete kinds build on it: a cloud sync configuration with
 * provisioning and password hash jobs, and a connect server with a credential, connectors and
 * scheduler settings. Connectors hold partitions, and the scheduler and job objects are nested
 * GraphObject values rather than configurations of their own. The shared base and all helper types
 * mark their members System, and each property reads and writes through GetMember/SetMember.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.AzureSync
{
    /// <summary>
    /// Abstract and flagged with DisableCreation set to true. The concrete subclasses below set
    /// objectType in their constructors and do not repeat the flag.
    /// </summary>
    [DisableCreation(Value = true)]
    public abstract class azureSyncConfiguration : managedSystem
    {

        [System]
        public managedTenant tenant
        {
            get { return GetMember<managedTenant>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// domains are typed as managedPartition, which is a different type from the
        /// azureSyncPartition used under connectors.
        /// </summary>
        [System]
        public managedPartition[] domains
        {
            get { return GetMember<managedPartition[]>(); }
            set { SetMember(value); }
        }

    }


    /// <summary>
    /// Three intervals are stored side by side (allowed, currently effective and customized); none
    /// is derived from the others in this class.
    /// </summary>
    public class azureSyncScheduler : GraphObject
    {

        [System]
        public TimeSpan allowedSyncCycleInterval
        {
            get { return GetMember<TimeSpan>(); }
            set { SetMember(value); }
        }
    
        [System]
        public TimeSpan currentlyEffectiveSyncCycleInterval
        {
            get { return GetMember<TimeSpan>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public TimeSpan customizedSyncCycleInterval
        {
            get { return GetMember<TimeSpan>(); }
            set { SetMember(value); }
        }
    
    
        /// <summary>
        /// Kept as a plain string, not an enum.
        /// </summary>
        [System]
        public string nextSyncCyclePolicyType
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    
        /// <summary>
        /// A non-nullable DateTime, unlike cloudSyncJob.lastExecutionDateTime, so it has no null
        /// state.
        /// </summary>
        [System]
        public DateTime nextSyncCycleStartTime
        {
            get { return GetMember<DateTime>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public TimeSpan purgeRunHistoryInterval
        {
            get { return GetMember<TimeSpan>(); }
            set { SetMember(value); }
        }
    
    
        /// <summary>
        /// The five booleans are stored independently, so this class enforces no combination among
        /// them.
        /// </summary>
        [System]
        public bool syncCycleEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public bool maintenanceEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public bool stagingModeEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public bool schedulerSuspended
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public bool syncCycleInProgress
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

    }

    /// <summary>
    /// id, name, type and subtype are all plain strings; the partitions array holds the connector's
    /// azureSyncPartition entries.
    /// </summary>
    public class azureSyncConnector : GraphObject
    {

        [System]
        public string id
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public string name
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public string type
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    
    
        [System]
        public string subtype
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        public azureSyncPartition[] partitions
        {
            get { return GetMember<azureSyncPartition[]>(); }
            set { SetMember(value); }
        }

    }

    public class azureSyncPartition : GraphObject
    {

        [System]
        public string name
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        public string distinguishedName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

    }


    /// <summary>
    /// status, errorMessage and errorCode are plain strings. lastExecutionDateTime is nullable, so
    /// a job can hold null there.
    /// </summary>
    public class cloudSyncJob : GraphObject
    {

        [System]
        public string template
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        public string status
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        public DateTime? lastExecutionDateTime
        {
            get { return GetMember<DateTime?>(); }
            set { SetMember(value); }
        }


        [System]
        public string errorMessage
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        public string errorCode
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

    }

    public class azureADCloudSyncConfiguration : azureSyncConfiguration
    {

        /// <summary>
        /// Sets the graph type name for cloud sync configurations; the abstract base sets none.
        /// </summary>
        public azureADCloudSyncConfiguration()
        {
            this.objectType = "cyverex.graph.azureADCloudSyncConfiguration";
        }


        /// <summary>
        /// servicePrincipal and publishedResource are both System-marked softLink values.
        /// </summary>
        [System]
        public softLink servicePrincipal
        {
            get { return GetMember<softLink>(); }
            set { SetMember(value); }
        }


        [System]
        public softLink publishedResource
        {
            get { return GetMember<softLink>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// Name of the provisioning agent group; the group's agents are named with it as prefix.
        /// </summary>
        [System]
        public string provisioningAgentGroup
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// Both job members are Computed and Heavy, unlike the System-marked links above, and each
        /// holds one cloudSyncJob.
        /// </summary>
        [Computed]
        [Heavy]
        public cloudSyncJob provisioningJob
        {
            get { return GetMember<cloudSyncJob>(); }
            set { SetMember(value); }
        }


        [Computed]
        [Heavy]
        public cloudSyncJob passwordHashJob
        {
            get { return GetMember<cloudSyncJob>(); }
            set { SetMember(value); }
        }

    }


    public class azureADConnectServer : azureSyncConfiguration
    {

        public azureADConnectServer()
        {
            this.objectType = "cyverex.graph.azureADConnectServer";
        }


        /// <summary>
        /// credential and connectors carry no System attribute, unlike the members of the shared
        /// base and of the cloud sync configuration.
        /// </summary>
        public passwordCredential credential
        {
            get { return GetMember<passwordCredential>(); }
            set { SetMember(value); }
        }


        public azureSyncConnector[] connectors
        {
            get { return GetMember<azureSyncConnector[]>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// Computed but not Heavy, in contrast to the two cloud sync job members.
        /// </summary>
        [Computed]
        public azureSyncScheduler scheduleSettings
        {
            get { return GetMember<azureSyncScheduler>(); }
            set { SetMember(value); }
        }

    }

}
