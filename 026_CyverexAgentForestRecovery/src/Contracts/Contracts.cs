/*
 * Declares the shared agent contracts: numeric operation and workflow-set codes, severity and
 * state levels, and the interfaces that link them. An IAgentAction pairs a name with an AgentOp
 * and runs against an IWorkflowContext, optionally with an IOperationContext, returning an
 * ActionResult. An IWorkflow exposes its context, state and error text, is started with a Command,
 * and returns an ActionResult from each InvokeNextActionAsync call. Workflow context parameters
 * are described by name and Type through IWorkflowContextParams.
 */
using System.Runtime.CompilerServices;
namespace Cyverex.Agent.ForestRecovery.Contracts
{
    using ForestRecovery.Common.Contracts;
    using ForestRecovery.Contracts.Models;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Every member has an explicit value. The first block runs from 0 to 71 without gaps, and a
    /// lowercase block starts at 100, so the two ranges cannot collide while the first stays below
    /// 100.
    /// </summary>
    public enum AgentOp
    {
        Echo1 = 0,
        Echo2 = 1,
        OpenBackup = 2,
        ValidateBackupFiles = 3,
        CloseBackup = 4,
        GetBackupInfo = 5,        
        GetBackupInfoIFM = 6,
        RenameComputer = 7,
        RebootAction = 8,
        RebootCompletion = 9,
        InstallForest = 10,
        EnableDsrm = 11,
        ChangeBootKey = 12,
        UpdatePasswordHash = 13,
        UpdateDitFiles = 14,
        UpdateLsaPolicy = 15,
        UpdateRegistryNtds = 16,
        DisableDsrm = 17,
        UpdateSysvolSubscription = 18,
        UpdateSysvolFiles = 19,
        DisableReplication = 20,
        EnableReplication = 21,
        RaiseRidPool = 22,
        AuthoritativeDSRestore = 23,
        AuthoritativeSysvol = 24,
        StartNTDS = 25,
        StopNTDS = 26,
        WaitNTDS = 27,
        StartReplicationService = 28,
        StopReplicationService = 29,
        CompleteRestore = 30,
        UpdateNetworkAdapter = 31,
        InstallADDSFeature = 32,
        InstallDC = 33,
        UninstallDC = 34,
        Cleanup = 35,
        ResetDCPassword = 36,
        ResetKrbtgtPassword = 37,
        ResetTrustPassword = 38,
        ResetAdminPassword = 39,
        UpdateDsaDnt = 40,
        CleanupMetadata = 41,
        RemoveGC = 42,
        EnableGC = 43,
        UpdateFSMORoles = 44,
        PreserveDitFiles = 45,
        CleanupUpdateDNS = 46,
        UpdateDNSDelegation = 47,
        UpdateDNSForwarder = 48,
        ConnectStorage = 49,
        AcessBackupStorages = 50,
        CopyBackup = 51,
        BackupFull = 52,
        PostBackup = 53,
        GetLocalStorageInfo = 54,
        DeleteBackups = 55,
        UnjoinDomain = 56,
        GetHostInfo = 57,
        CheckFreeSpace = 58,
        CheckDNSServer = 59,
        CheckIsolation = 60,
        ConfigureNetBIOS = 61,
        RestartNetlogon = 62,
        RestartNTDS = 63,
        RestartDNS = 64,
        InitialReplication = 65,
        WindowsUpdate = 66,
        CheckWindowsUpdates = 67,
        UpdateAgentSettings = 68,
        CheckADHealth = 69,
        ValidateNtdsDit = 70,
        EnsureBitLocker = 71,

        // the steps of Workflow's operation lists
        adctsecretreset = 100,
        /// <summary>
        /// Several names here match WorkflowSet members, but the enums are separate types with
        /// different numbers; for example, firertlbackup is 117 here and 105 in WorkflowSet.
        /// </summary>
        adfailuresyncfix = 101,
        adpoolpasswordreset = 102,
        adreboot = 103,
        adrestorebuild = 104,
        adrestorecheck = 105,
        adstartautostart = 106,
        authoritativerestore = 107,
        cleardsrmboot = 109,
        computeraccountreset = 110,
        createrecoverydatamarker = 111,
        delegatedrecoverystart = 112,
        delegatedrecoverywait = 113,
        dnscleanup = 114,
        dnsrootfix = 115,
        dsrestoreprepare = 116,
        firertlbackup = 117,
        firertlconsistencychk = 118,
        firertlprepare = 119,
        firertlrestore = 120,
        fsmoseize = 121,
        gcrebuild = 122,
        hostslocalupdate = 123,
        identityget = 124,
        krbtgtreset = 125,
        mampoolpasswordreset = 126,
        mampoolpasswordupdate = 127,
        mamstartautostart = 128,
        metadatacleanup = 129,
        prepareoperation = 130,
        reboot = 131,
        recovershutdownmamservice = 132,
        recoverstopagent = 133,
        recoveryclearrecordcounts = 134,
        recoveryemergencypoolrecoveryadmin = 135,
        recoverymampoolpasswordupdate = 136,
        recoverysetfullaccessacl = 137,
        registersshpublickey = 138,
        restore = 139,
        restoreactivedirectory = 140,
        restoresystemstate = 141,
        setdsrmboot = 142,
        sshserviceconfigure = 143,
        sysvolauthoritative = 144,
        trustpasswordreset = 145,
        waitdcdbstateok = 146,
        waitdcdbstatestart = 147,
        waitdclocater = 148,
        waitdsrmboot = 149,
        waitreplication = 150
    }

    public enum DsrmAdminLogon
    {
        DsrmOnly = 0,
        ADDSStopped = 1,
        Always = 2
    }

    /// <summary>
    /// The operation context defaults to null, so callers may invoke an action with only the
    /// workflow context.
    /// </summary>
    public interface IAgentAction
    {
        string Name { get; }
        AgentOp AgentOp { get; }

        Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext? context = null);
    }

    /// <summary>
    /// CurrentAction is nullable while LastError and ErrorDetails are not, so readers of error text
    /// need no null check but must handle a missing current action.
    /// </summary>
    public interface IWorkflow
    {
        WorkflowState State { get; }
        IWorkflowContext Context { get; }
        bool Suspending { get; }
        string? CurrentAction { get; }
        string LastError { get; }
        string ErrorDetails { get; }
        void Initialize();
        bool HasAction();
        void Start(Command agentCommand);
        void Cancel();

        bool IsRunning { get; }

        /// <summary>
        /// Takes a cancellation token and yields one ActionResult per call; HasAction and IsRunning
        /// are the members available for deciding whether to call again.
        /// </summary>
        Task<ActionResult> InvokeNextActionAsync(System.Threading.CancellationToken stoppingToken);
    }

    public interface IWorkflowContextParams
    {
        public IEnumerable<IWorkflowParam> KnownParams { get; }

        /// <summary>
        /// Lets a caller check a value against a named parameter before using it; GetParam is
        /// declared nullable, so a lookup may return no parameter.
        /// </summary>
        public bool IsCompatible(string name, object value);

        public IWorkflowParam? GetParam(string name);
    }

    public interface IWorkflowContext
    {
        public string Id { get; }
        public string? Name { get; }

    }

    public interface IWorkflowParam
    {
        public Type Type { get; }

        public string Name { get; }
    }

    /// <summary>
    /// Values step by 1000, so numeric comparison orders them from none to critical.
    /// ConversionExtension produces only debug through error, and the low to critical levels are
    /// never produced there.
    /// </summary>
    public enum MessageSeverity
    {
        none = 0,
        debug = 1000,
        informational = 2000,
        success = 3000,
        warning = 4000,
        error = 5000,
        low = 6000,
        medium = 7000,
        high = 8000,
        critical = 9000
    }

    /// <summary>
    /// As in AgentOp, explicit values split into a 0 to 13 block and a lowercase block from 100 to
    /// 113.
    /// </summary>
    public enum WorkflowSet
    {
        Echo = 0,
        Backup = 1,
        CleanOs = 2,
        RestoreFromBackup = 3,
        PromoteDC = 4,
        StagedReboot = 5,
        GetBackupMetadata = 6,
        InPlaceRestore = 7,
        AlternateRestore = 8,
        InstallDCFromMedia = 9,
        ValidateRestore = 10,
        RestartAD = 11,
        PostRestore = 12,
        CleanupAndUpdateDNS = 13,

        // the sets of Workflow's operation lists
        activedir = 100,
        delegatedrecovery = 101,
        dsrestore = 102,
        dsrestorephase1 = 103,
        dsrestorephase2 = 104,
        firertlbackup = 105,
        firertlrestore = 106,
        fulldsrestore = 107,
        fulldsrestorephase1 = 108,
        hosts = 109,
        identity = 110,
        registersshpublickey = 111,
        restoredc = 112,
        stopagent = 113
    }

    /// <summary>
    /// None is 0, so a default-initialized WorkflowState reads as None.
    /// </summary>
    public enum WorkflowState
    {
        None = 0,
        Ready = 1,
        Running = 2,
        Done = 3,
        Error = 4
    }
}
