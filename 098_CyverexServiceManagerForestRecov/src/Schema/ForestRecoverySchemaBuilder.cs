/*
 * Registers the forest recovery part of an OData entity model. RegisterTypes adds a 'recovery'
 * singleton and the job and settings entity types. It then declares actions and functions, bound
 * either to a type's Collection or to single entities, with named parameters marked Required or
 * Optional and, for many, a return type or entity set. It ends by calling RegisterAgentCommands,
 * which adds the agent command operations plus managedHost.sendCommand. Each handle returned by
 * AddEntity is kept in a local so that later statements can attach operations to it; OnPostBuild
 * changes nothing in the built model.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ForestRecovery.Schema
{
    /// <summary>
    /// Forest recovery schema builder.
    /// </summary>
    public sealed class ForestRecoverySchemaBuilder : ISchemaBuilder
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="ForestRecoverySchemaBuilder"/> class.
        /// </summary>
        public ForestRecoverySchemaBuilder()
        {
        }

        /// <summary>
        /// Registers type in the model.
        /// </summary>
        /// <param name="modelBuilder">Model builder.</param>
        public void RegisterTypes(
            IModelBuilder modelBuilder)
        {
            // Exposes recoveryRoot as a singleton named 'recovery' rather than as an entity type
            // handle.
            modelBuilder.AddSingleton<recoveryRoot>("recovery");

            // forestRecoveryDCSettings is marked Abstract here, while the handle used for its
            // actions comes from the second AddEntity call further down.
            modelBuilder.AddEntity<forestRecoveryDCSettings>()
                .Abstract();

            // The handle is kept because ContainsMany, the collection action createJob and the
            // exportBackupPassword function are all declared on it.
            var backupDCType = modelBuilder.AddEntity<domainControllersBackupJob>();

            backupDCType.ContainsMany(a => a.controllers);

            modelBuilder.AddEntity<domainControllersRecoveryJob>()
                .ContainsMany(a => a.controllers);

            var forestJobType = modelBuilder.AddEntity<forestRecoveryJob>();

            forestJobType.ContainsMany(a => a.controllers);

            // Unlike the other job types, the standby job holds one optional contained
            // recoverySiteSettings instead of a contained controllers collection.
            modelBuilder.AddEntity<standbyForestRecoveryJob>()
                .ContainsOptional(a => a.recoverySiteSettings);

            var managedHost = modelBuilder.AddEntity<managedHost>(null);

            var dcBackupType = modelBuilder.AddEntity<backupDCSettings>();

            modelBuilder.AddEntity<backupStorageSettings>();

            modelBuilder.AddEntity<restoreDCSettings>();

            var recoveryDcType = modelBuilder.AddEntity<forestRecoveryDCSettings>();

            var singleRecoveryDCType = modelBuilder.AddEntity<singleDCRestoreSettings>();

            // createHostBackupJob takes a single optional bool named run and declares no return
            // type.
            managedHost
                .Action("createHostBackupJob")
                .Parameter<bool>("run")
                .Optional();

            // Declared on the Collection handle, so createJob attaches to the set of backup jobs
            // rather than to one job. Its optional domains and storages are string collections,
            // and the result comes from the 'jobs' entity set.
            var createBackupJob = backupDCType
                .Collection
                .Action("createJob");

            createBackupJob.CollectionParameter<string>("domains").Optional();

            createBackupJob.CollectionParameter<string>("storages").Optional();

            createBackupJob.ReturnsFromEntitySet<job>("jobs");

            var controllerRecoveryType = modelBuilder.AddEntity<
                activeDirectoryRecoveryJob>();

            // activeDirectoryRecoveryJob carries four collection actions, each returning from
            // 'jobs'. createControllersJob requires controller and backup soft links, and
            // createCustomForestJob requires backups plus a population method. The two forest
            // actions that follow require a forest name.
            var createControllersJob = controllerRecoveryType
                .Collection
                .Action("createControllersJob");

            createControllersJob.CollectionParameter<softLink>("controllers")
                .Required();

            createControllersJob.CollectionParameter<softLink>("backup")
                .Required();

            createControllersJob.ReturnsFromEntitySet<job>("jobs");

            var createForestJob = controllerRecoveryType
                .Collection
                .Action("createCustomForestJob");

            createForestJob.CollectionParameter<softLink>("backups")
                .Required();

            createForestJob.Parameter<planPopulationMethod>("populationMethod")
                .Required();

            createForestJob.ReturnsFromEntitySet<job>("jobs");

            var backupsForestJob = controllerRecoveryType
                .Collection
                .Action("createForestJob");

            backupsForestJob.Parameter<string>("forest")
                .Required();

            // Default values are passed as strings here, so the bool default is written as the
            // text 'true'.
            backupsForestJob.Parameter<bool>("oneControllerPerDomain")
                .Optional()
                .HasDefaultValue("true");

            backupsForestJob.Parameter<DateTime>("pointInTime")
                .Optional();

            backupsForestJob.ReturnsFromEntitySet<job>("jobs");

            var standbyForestJob = controllerRecoveryType
                .Collection
                .Action("createStandbyForestJob");

            standbyForestJob.Parameter<string>("forest")
                .Required();

            standbyForestJob.Parameter<bool>("oneControllerPerDomain")
                .Optional()
                .HasDefaultValue("true");

            // The standby variant differs from createForestJob in that it requires a subscription
            // soft link and has no pointInTime parameter.
            standbyForestJob.Parameter<softLink>("subscription")
                .Required();

            standbyForestJob.ReturnsFromEntitySet<job>("jobs");

            // start is bound to one forestRecoveryJob entity, not to the collection. It requires
            // skipVerification with no default, and its result is taken from the
            // 'executionHistory' set as a jobRecord.
            var startAction = forestJobType
                .Action("start");

            startAction
                .Parameter<bool>("skipVerification")
                .Required();

            startAction.ReturnsFromEntitySet<jobRecord>("executionHistory");

            // The backup settings collection gets 'create' with an optional controllers list and
            // no return type, while 'run' below is bound to a single backupDCSettings entity.
            var backupsCollection = dcBackupType.Collection;

            var createAction = backupsCollection.Action("create");

            createAction
                .CollectionParameter<softLink>("controllers")
                .Optional();

            dcBackupType.Action("run");

            // exportBackupPassword is declared as a Function rather than an Action on a single
            // backup job, and it returns a Stream.
            backupDCType
                .Function("exportBackupPassword")
                .Returns<Stream>();

            // Both forestRecoveryDCSettings and singleDCRestoreSettings get collection actions
            // named createFromDirectory and createFromBackup; only the type each is bound to tells
            // them apart.
            var createRecoveryAction = recoveryDcType
                .Collection
                .Action("createFromDirectory");

            createRecoveryAction
                .CollectionParameter<softLink>("controllers")
                .Required();

            createRecoveryAction
                .Parameter<controllerRecoveryMethod>("method")
                .Required();

            // Although this action is bound to forestRecoveryDCSettings, it returns
            // restoreDCSettings from the 'jobSettings' set.
            createRecoveryAction.ReturnsFromEntitySet<restoreDCSettings>("jobSettings");

            // createFromBackup on this type declares no return type, unlike the single-controller
            // version further down.
            var createFromBackupAction = recoveryDcType
                .Collection
                .Action("createFromBackup");

            createFromBackupAction
                .CollectionParameter<softLink>("backups")
                .Required();

            createFromBackupAction
                .Parameter<planPopulationMethod>("populationMethod")
                .Required();

            var changeRecoveryAction = recoveryDcType
                .Action("changeRecoveryMethod");

            // The enum default is given as the string form of controllerRecoveryMethod.none, and
            // the parameter is then still marked Required.
            changeRecoveryAction
                .Parameter<controllerRecoveryMethod>("method")
                .HasDefaultValue(controllerRecoveryMethod.
                    none.ToString())
                .Required();

            // setRecoverySettings repeats the method parameter of changeRecoveryMethod. It adds
            // optional target host user name and password, DSRM password, DNS client server
            // address and DNS server installation parameters, none of which is given a default.
            var changeRecoverySettings = recoveryDcType
                .Action("setRecoverySettings");

            changeRecoverySettings
                .Parameter<controllerRecoveryMethod>("method")
                .HasDefaultValue(controllerRecoveryMethod.
                    none.ToString())
                .Required();

            changeRecoverySettings
                .Parameter<string>("targetHostUserName")
                .Optional();

            changeRecoverySettings
                .Parameter<string>("targetHostUserPassword")
                .Optional();
            
            changeRecoverySettings
                .Parameter<string>("dSRMPassword")
                .Optional();

            changeRecoverySettings
                .Parameter<string>("dNSClientServerAddress")
                .Optional();

            changeRecoverySettings
                .Parameter<dnsServerInstallationSettings>("dnsServerInstallation")
                .Optional();

            var createSingleAction = singleRecoveryDCType
                .Collection
                .Action("createFromDirectory");

            createSingleAction
                .CollectionParameter<softLink>("controllers")
                .Required();

            createSingleAction.ReturnsFromEntitySet<restoreDCSettings>("jobSettings");

            var createSingleFromBackupAction = singleRecoveryDCType
                .Collection
                .Action("createFromBackup");

            // Unlike the multi-controller type, createFromBackup here requires controller soft
            // links instead of backups and a population method, and it returns restoreDCSettings.
            createSingleFromBackupAction
                .CollectionParameter<softLink>("controllers")
                .Required();

            createSingleFromBackupAction.ReturnsFromEntitySet<restoreDCSettings>("jobSettings");

            // run is bound to a single singleDCRestoreSettings entity and takes no parameters.
            singleRecoveryDCType.Action("run");

            // Agent commands are registered last, after every recovery type and action above.
            this.RegisterAgentCommands(modelBuilder);
        }

        /// <summary>
        /// Invokes when the model is built.
        /// </summary>
        /// <param name="model">EDM model.</param>
        /// <param name="annotationCollector">Annotation collector.</param>
        public void OnPostBuild(
            EdmModel model,
            IAnnotationCollector annotationCollector)
        {
        }

        /// <summary>
        /// Registers agent commands.
        /// </summary>
        /// <param name="modelBuilder">The model builder.</param>
        private void RegisterAgentCommands(IModelBuilder modelBuilder)
        {
            // agent is added with a null argument, as managedHost is above, and only its
            // operations are declared here.
            var agentType = modelBuilder.AddEntity<agent>(null);

            // getCommand and getCommandState are Functions, each with an optional int
            // longPollInterval that has no default. Starting, completing, reporting and stopping
            // commands are declared as Actions.
            var command = agentType.Function("getCommand");

            command.Parameter<int>("longPollInterval")
                .Optional();

            command.Returns<forestAgentCommand>();

            var commandState = agentType.Function("getCommandState");

            commandState.Parameter<string>("id")
                .Required();

            // except is an optional nullable string that sits alongside the required id, and the
            // function returns a taskExecutionState.
            commandState.Parameter<string?>("except")
                .Optional();

            commandState.Parameter<int>("longPollInterval")
                .Optional();

            commandState.Returns<taskExecutionState>();

            var startCommand = agentType.Action("startCommand");

            // This id parameter is marked neither Required nor Optional, and the same holds for
            // result, severity and command below.
            startCommand.Parameter<string?>("id");

            startCommand.Returns<taskExecutionState>();

            var completeCommand = agentType.Action("completeCommand");

            completeCommand.Parameter<forestAgentCommandResult>("result");

            var reportCommand = agentType.Action("reportCommandMessage");

            reportCommand.Parameter<string>("id")
                .Required();

            reportCommand.Parameter<string>("message")
                .Required();

            reportCommand.Parameter<string?>("severity");

            // managedHost is added again here so that sendCommand, which takes a
            // forestAgentCommand, is bound to hosts rather than to agents.
            var hostEntity = modelBuilder.AddEntity<managedHost>(null);

            var sendCommand = hostEntity.Action("sendCommand");

            sendCommand.Parameter<forestAgentCommand>("command");

            // stopAgent is bound to the agent type, not the host, and requires both a task id and
            // a reason string.
            var stopCommand = agentType.Action("stopAgent");

            stopCommand.Parameter<string>("taskId")
                .Required();

            stopCommand.Parameter<string>("reason")
                .Required();
        }
    }
}
