/*
 * Drives a recovery agent through a queue of actions. A command name selects either one action or
 * a fixed sequence from a static table, and the queue is filled with action instances resolved
 * from the service provider. The host then calls InvokeNextActionAsync repeatedly while HasAction
 * is true. State, the suspension flag, the current action and error text live in fields read and
 * written through Interlocked, so other threads can poll them. Before an action marked ShouldSave
 * runs, the context and the remaining queue are written to two JSON files; after a restart,
 * Initialize reloads them through Load, deletes the files and resumes if actions remain.
 */
namespace Cyverex.Agent.ForestRecovery;

using log4net;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Models;
using Cyverex.Agent.ForestRecovery.Extensions;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Resources;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.Agent.ForestRecovery.Storage.Contracts;

public class Workflow : IWorkflow, IDisposable
{
    /// <summary>
    /// Ordered operations for each workflow set. An operation may appear more than once, as
    /// prepareoperation, reboot, waitdclocater and waitreplication do in dsrestore, and each
    /// occurrence becomes its own queue entry holding the same resolved instance.
    /// </summary>
    static Dictionary<WorkflowSet, AgentOp[]> _workflowSets =
        new Dictionary<WorkflowSet, AgentOp[]>
        {
            { WorkflowSet.activedir, new AgentOp[] { AgentOp.BackupFull, AgentOp.restore } },
            {
                WorkflowSet.delegatedrecovery,
                new AgentOp[] { AgentOp.createrecoverydatamarker, AgentOp.delegatedrecoverystart,
                    AgentOp.delegatedrecoverywait, }
            },
            {
                WorkflowSet.dsrestore,
                new AgentOp[] { AgentOp.createrecoverydatamarker, AgentOp.prepareoperation, AgentOp.setdsrmboot,
                    AgentOp.restoresystemstate, AgentOp.reboot, AgentOp.waitdsrmboot, AgentOp.adrestorecheck,
                    AgentOp.waitdclocater, AgentOp.adfailuresyncfix,
                    AgentOp.createrecoverydatamarker, AgentOp.prepareoperation, AgentOp.dsrestoreprepare,
                    AgentOp.adrestorebuild, AgentOp.adctsecretreset, AgentOp.adpoolpasswordreset, AgentOp.gcrebuild,
                    AgentOp.waitdcdbstatestart, AgentOp.waitdcdbstateok, AgentOp.adstartautostart, AgentOp.reboot,
                    AgentOp.cleardsrmboot, AgentOp.adreboot, AgentOp.waitdclocater, AgentOp.waitreplication,
                    AgentOp.dnsrootfix, AgentOp.waitreplication, AgentOp.dnscleanup, AgentOp.mampoolpasswordreset,
                    AgentOp.mampoolpasswordupdate, AgentOp.mamstartautostart, AgentOp.computeraccountreset,
                    AgentOp.registersshpublickey, AgentOp.trustpasswordreset, AgentOp.recoveryemergencypoolrecoveryadmin,
                    AgentOp.recoverymampoolpasswordupdate, AgentOp.recoverysetfullaccessacl, AgentOp.recoveryclearrecordcounts,
                    AgentOp.recovershutdownmamservice, AgentOp.recoverstopagent
                }
            },
            {
                WorkflowSet.fulldsrestore,
                new AgentOp[] { AgentOp.createrecoverydatamarker, AgentOp.prepareoperation, AgentOp.setdsrmboot,
                    AgentOp.authoritativerestore, AgentOp.sysvolauthoritative, AgentOp.adrestorebuild,
                    AgentOp.adstartautostart, AgentOp.waitdcdbstateok, AgentOp.reboot, AgentOp.fsmoseize,
                    AgentOp.cleardsrmboot, AgentOp.metadatacleanup, AgentOp.krbtgtreset, AgentOp.waitreplication,
                    AgentOp.mampoolpasswordreset, AgentOp.recoveryclearrecordcounts, AgentOp.recoverstopagent }
            },
            {
                WorkflowSet.restoredc,
                new AgentOp[] { AgentOp.createrecoverydatamarker, AgentOp.prepareoperation, AgentOp.setdsrmboot,
                    AgentOp.restoreactivedirectory, AgentOp.reboot, AgentOp.waitdsrmboot, AgentOp.adreboot,
                    AgentOp.adrestorecheck, AgentOp.waitdclocater, AgentOp.createrecoverydatamarker,
                    AgentOp.prepareoperation, AgentOp.hostslocalupdate, AgentOp.reboot, AgentOp.waitdclocater,
                    AgentOp.recoverstopagent }
            },
            { WorkflowSet.identity, new AgentOp[] { AgentOp.waitdclocater, AgentOp.identityget } },
            {
                WorkflowSet.dsrestorephase1,
                new AgentOp[] { AgentOp.prepareoperation, AgentOp.setdsrmboot, AgentOp.restoresystemstate, AgentOp.reboot }
            },
            {
                WorkflowSet.fulldsrestorephase1,
                new AgentOp[] { AgentOp.prepareoperation, AgentOp.setdsrmboot, AgentOp.authoritativerestore,
                    AgentOp.sysvolauthoritative, AgentOp.adrestorebuild, AgentOp.adstartautostart,
                    AgentOp.waitdcdbstateok, AgentOp.reboot }
            },
            {
                WorkflowSet.dsrestorephase2,
                new AgentOp[] { AgentOp.prepareoperation, AgentOp.setdsrmboot, AgentOp.dsrestoreprepare,
                    AgentOp.adrestorebuild, AgentOp.adctsecretreset, AgentOp.adpoolpasswordreset, AgentOp.gcrebuild,
                    AgentOp.waitdcdbstatestart, AgentOp.waitdcdbstateok, AgentOp.adstartautostart, AgentOp.reboot }
            },
            { WorkflowSet.hosts, new AgentOp[] { AgentOp.prepareoperation, AgentOp.hostslocalupdate, AgentOp.reboot } },
            {
                WorkflowSet.firertlrestore,
                new AgentOp[] { AgentOp.prepareoperation, AgentOp.setdsrmboot, AgentOp.firertlprepare,
                    AgentOp.firertlrestore, AgentOp.reboot }
            },
            { WorkflowSet.firertlbackup, new AgentOp[] { AgentOp.firertlbackup, AgentOp.firertlconsistencychk } },
            { WorkflowSet.stopagent, new AgentOp[] { AgentOp.recoverstopagent } },
            { WorkflowSet.registersshpublickey, new AgentOp[] { AgentOp.registersshpublickey, AgentOp.sshserviceconfigure } },
            // the service's commands that name a set (054's backupInfoCommand, DnsCleanupCommand) run their one action
            { WorkflowSet.GetBackupMetadata, new AgentOp[] { AgentOp.GetBackupInfo } },
            { WorkflowSet.CleanupAndUpdateDNS, new AgentOp[] { AgentOp.CleanupUpdateDNS } },
        };

    /// <summary>
    /// Pending actions in run order. Start or Load replaces the whole queue, InvokeNextActionAsync
    /// drains it, and Save snapshots what is left.
    /// </summary>
    private ConcurrentQueue<AgentAction> _queue;
    /// <summary>
    /// Parameters copied from the starting command. Every action receives this same object, and it
    /// is persisted together with the queue.
    /// </summary>
    private WorkflowContext _context;
    /// <summary>
    /// Serializes Initialize, Start and Cancel against each other; InvokeNextActionAsync does not
    /// take it.
    /// </summary>
    private object _initLock = new();
    private bool disposedValue;

    readonly ILog _log;
    ILogger _logger;
    readonly IServiceProvider _provider;
    readonly ICommunicationChannel _channel;
    readonly IFileSerializer _fileSerializer;
    /// <summary>
    /// Recreated by every Start, and by Initialize when resuming; for each action its token is
    /// linked with the host's stopping token.
    /// </summary>
    CancellationTokenSource? _cancelTokenSource;
    /// <summary>
    /// Holds a WorkflowState as an int so that Interlocked can read and write it atomically.
    /// </summary>
    int _state;
    /// <summary>
    /// Set to 1 once an action with Stop set has finished; nothing in this class sets it back to 0.
    /// </summary>
    int _suspending;
    string? _currentAction;
    string? _lastError;
    string? _errorDetails;

    /// <summary>
    /// Only stores the dependencies and sets State to None; the queue and context stay null until
    /// Initialize or Start fills them.
    /// </summary>
    public Workflow(ILog log, ILogger<Workflow> logger, IServiceProvider provider, ICommunicationChannel channel, IFileSerializer fileSerializer)
    {
        _log = log;
        _logger = logger;
        _provider = provider;
        _channel = channel;
        _fileSerializer = fileSerializer;
        this.State = WorkflowState.None;
    }

    public WorkflowState State
    {
        get
        {
            // CompareExchange with equal comparand and value acts as an atomic read: it never
            // changes the field.
            return (WorkflowState)Interlocked.CompareExchange(ref this._state, 0, 0);
        }

        private set
        {
            Interlocked.Exchange(ref this._state, (int)value);
        }
    }

    public bool Suspending
    {
        get
        {
            // Same atomic read as State; any nonzero value means true.
            return Interlocked.CompareExchange(ref this._suspending, 0, 0) != 0;
        }

        private set
        {
            Interlocked.Exchange(ref this._suspending, value ? 1 : 0);
        }
    }

    public IWorkflowContext Context
    {
        get { return _context; }
    }
    public string CurrentAction
    {
        // Atomic read of a reference field: comparing with null and writing null leaves any stored
        // value as it was.
        get { return Interlocked.CompareExchange(ref this._currentAction, null, null); }
        private set { Interlocked.Exchange(ref this._currentAction, value); }
    }
    public string LastError
    {
        get { return Interlocked.CompareExchange(ref this._lastError, null, null); }
        private set { Interlocked.Exchange(ref this._lastError, value); }
    }
    public string ErrorDetails
    {
        get { return Interlocked.CompareExchange(ref this._errorDetails, null, null); }
        private set { Interlocked.Exchange(ref this._errorDetails, value); }
    }

    /// <summary>
    /// Moves to Ready, then restores persisted state. Only when both a context and a non-empty
    /// queue come back does it create a fresh token source and switch to Running, so a workflow
    /// interrupted by a reboot continues with its remaining actions.
    /// </summary>
    public void Initialize()
    {
        lock (_initLock)
        {
            State = WorkflowState.Ready;
            Load();
            if (_context != null && _queue != null && !_queue.IsEmpty)
            {
                _cancelTokenSource = new CancellationTokenSource();
                State = WorkflowState.Running;
                _logger.LogInformation(Events.WorkflowRunning, Resources.EventLogMessages.WorkflowRunningFromSavedState, _context.Name, _context.Id);
            }
        }
    }

    // This method may only be called when workflow has finished
    public void Start(Command command)
    {
        lock (_initLock)
        {
            // Start is refused only while Running. From None, Ready, Done or Error it replaces any
            // earlier context and queue.
            if (State == WorkflowState.Running)
            {
                _log.Warn("Workflow is already running");
                throw new InvalidOperationException("Workflow is already running");
            }

            // The previous source is disposed before its replacement is created, so a later Cancel
            // reaches only the new run.
            this._cancelTokenSource?.Dispose();
            _cancelTokenSource = new CancellationTokenSource();
            var parameters = command.Parameters;
            this._log.Info($"Starting command {command.Name} ({command.Id})");
            _log.Info(GetCommandParameters(command));
            _logger.LogInformation(Events.WorkflowStarting, Resources.EventLogMessages.WorkflowStarting, command.Name, command.Id);
            // The context is built from the parameter dictionary, then its Id and Name are
            // overwritten from the command itself.
            _context = parameters.Copy<WorkflowContext>();
            _context.Id = command.Id;
            _context.Name = command.Name;

            // Fallback when the command has no name: for example, an empty name with the parameter
            // WorkflowSet set to "dsrestore" gives the context the name "dsrestore".
            if (string.IsNullOrEmpty(_context.Name) && parameters.TryGetValue("WorkflowSet", out object wfSet))
            {
                _context.Name = wfSet.ToString();
            }

            if (string.IsNullOrEmpty(_context.Name))
            {
                throw new ArgumentException("Command name argument is not defined");
            }

            // AgentOp is tried before WorkflowSet, except for a name that also names a listed set,
            // which runs as that set. For example, "registersshpublickey" queues the two-step set
            // and not only that action. Parsing ignores case.
            if (Enum.TryParse<AgentOp>(_context.Name, true, out var agentOp)
                && !(Enum.TryParse<WorkflowSet>(_context.Name, true, out var listedSet) && _workflowSets.ContainsKey(listedSet)))
            {
                // A single action runs as a one-entry queue, using the first registered instance
                // with that AgentOp.
                _queue = new ConcurrentQueue<AgentAction>(
                    new AgentAction[] { GetAction(agentOp), });
            }
            else if (Enum.TryParse<WorkflowSet>(_context.Name, true, out var workflowSet))
            {
                // The whole set is queued in table order.
                _queue = new ConcurrentQueue<AgentAction>(
                    GetWorkflowActions(workflowSet));
            }
            else
            {
                // Reached when the name parses as neither an AgentOp nor a WorkflowSet, ignoring
                // case.
                throw new ArgumentException("WorkflowSet argument expected");
            }

            // Error text from an earlier failed run is cleared to empty strings, not to null.
            State = WorkflowState.Running;
            this.LastError = "";
            this.ErrorDetails = "";
            this._log.Info($"Workflow " + command.Name + " is running");
        }
    }
    /// <summary>
    /// Only signals the token while Running. The current action sees it through the linked token,
    /// and InvokeNextActionAsync then takes its cancellation branch.
    /// </summary>
    public void Cancel()
    {
        lock (_initLock)
        {
            this._log.Info($"Cancelling workflow. Running: {IsRunning}");
            if (this.IsRunning)
            {
                this._cancelTokenSource?.Cancel();
            }
        }

    }
    public bool IsRunning
    {
        get { return State == WorkflowState.Running; }
    }

    IEnumerable<AgentAction> GetWorkflowActions(WorkflowSet workflowSet)
    {
        // A set that has no entry in the table gives an empty sequence, so Start would leave an
        // empty queue.
        if (!_workflowSets.TryGetValue(workflowSet, out var agentOps))
        {
            return Enumerable.Empty<AgentAction>();
        }
        // Keys every registered action by its AgentOp. ToDictionary throws if two registrations
        // share an AgentOp, and the lookup below throws KeyNotFoundException for an operation with
        // no registration.
        var actionIntances = _provider.GetServices<AgentAction>().ToDictionary(a => a.AgentOp);
        return agentOps.Select(agentOp => actionIntances[agentOp]).ToArray();
    }
    AgentAction GetAction(AgentOp agentOp)
    {
        // Unlike GetWorkflowActions, duplicate registrations are tolerated here, because the first
        // match is taken.
        var result = _provider.GetServices<AgentAction>().FirstOrDefault(a => a.AgentOp == agentOp);
        return result;
    }


    /// <summary>
    /// Rebuilds the queue by mapping each saved AgentOp back to its registered instance, so the
    /// same registrations must exist as when the state was saved. The queue is replaced only when
    /// an operation list was read.
    /// </summary>
    public void Load()
    {
        _log.Info("Loading saved Workflow context");
        _fileSerializer.Load<WorkflowContext>("WorkflowContext.json", ref _context, false);
        AgentOp[]? agentOps = null;
        _fileSerializer.Load<AgentOp[]>("WorkflowActions.json", ref agentOps, false);
        if (agentOps != null)
        {
            this._queue = new ConcurrentQueue<AgentAction>();
            var actionsMap = _provider.GetServices<AgentAction>().ToDictionary(a => a.AgentOp);
            foreach (var agentOp in agentOps)
            {
                this._queue.Enqueue(actionsMap[agentOp]);
            }
        }
        // Both files are deleted straight after reading, so a saved state is resumed at most once;
        // the next ShouldSave action writes them again.
        _fileSerializer.Remove("WorkflowContext.json");
        _fileSerializer.Remove("WorkflowActions.json");
    }
    /// <summary>
    /// Stores the context and the AgentOp of each remaining action. InvokeNextActionAsync calls it
    /// after dequeuing, so the action about to run is not included. For example, with queue A, B, C
    /// where B has ShouldSave set, dequeuing B saves [C], and a restart resumes at C.
    /// </summary>
    public void Save()
    {
        if (_context == null) return;
        this._log.Info("Saving Workflow context");
        _fileSerializer.Save<WorkflowContext>(_context, "WorkflowContext.json", false);
        _fileSerializer.Save<AgentOp[]>(_queue.ToArray().Select(a => a.AgentOp).ToArray(), "WorkflowActions.json", false);
    }

    public bool HasAction()
    {
        // Loop condition for the host: true only while Running and at least one action is still
        // queued.
        return this._queue != null && !_queue.IsEmpty && State == WorkflowState.Running;
    }

    public async Task<ActionResult> InvokeNextActionAsync(CancellationToken stoppingToken)
    {
        // A host that is already stopping gets an exception before anything is dequeued, so the
        // queue stays intact.
        stoppingToken.ThrowIfCancellationRequested();
        var result = ActionResult.Empty;
        // Outside Running, for example after Error or Done, the method returns ActionResult.Empty
        // without touching the queue.
        if (State == WorkflowState.Running && _queue.TryDequeue(out var agentAction))
        {
            var initCancelToken = this._cancelTokenSource.Token;
            // Either Cancel or the host's stopping token cancels the action. The linked source is
            // disposed when the method returns.
            using var linkedCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(initCancelToken, stoppingToken);
            try
            {
                agentAction.CancellationToken = linkedCancelTokenSource.Token;
                if (agentAction.ShouldSave)
                {
                    // In case we need to exit the process invoking a reboot (intentionally or not)
                    Save();
                }
                this.CurrentAction = agentAction.Name;
                var args = GetActionParameters(agentAction);
                this._log.Info("Executing " + this.CurrentAction);
                this._log.Info("Parameters: " + args);
                this._logger.LogInformation(Events.WorkflowExecuteAction, EventLogMessages.WorkflowExecuteAction, this.CurrentAction, this._context.Name, this._context.Id, args);
                // Each action gets a fresh operation context wrapping the shared channel and
                // workflow context.
                var opContext = new OperationContext(_channel, _context);
                await _channel.ReportMessageAsync(_context, string.Format(Messages.Workflow_StartOperation, agentAction.Name));

                result = await agentAction.InvokeAsync(_context, opContext);
                await _channel.ReportMessageAsync(_context, string.Format(Messages.Workflow_StopOperation, agentAction.Name));

            }
            catch (Exception ex)
            {
                // Both branches report the failure, set State to Error, record the message and the
                // full exception text, and rethrow, so HasAction returns false and no later action
                // runs until the next Start.
                if (ex is TaskCanceledException or OperationCanceledException)
                {
                    _logger.LogWarning(Events.WorkflowCancelled, EventLogMessages.WorkflowCancelled, _context.Name, _context.Id);
                    // We are spontaneously stopping (i.e. the workflow was cancelled)
                    // If the action did not request a stop, something unexpected happened.
                    if (!agentAction.Stop)
                    {
                        // A cancellation during an action that did not request a stop is reported
                        // to the service as an unexpected agent stop.
                        await _channel.StopAgentAsync(_context.Id, Errors.AgentStopUnexpected);
                    }
                }
                else
                {
                    _log.Error("Action " + this.CurrentAction + " has been failed.", ex);
                    _logger.LogError(Events.WorkflowFailed, EventLogMessages.WorkflowFailed, this.CurrentAction, this._context.Name, this._context.Id);
                }
                await _channel.ReportMessageAsync(_context, string.Format(Messages.Workflow_FailOperation, agentAction.Name, ex.Message), Severity.Error);
                await _channel.ReportMessageAsync(_context, string.Format(Messages.Workflow_ErrorDetails, agentAction.Name, ex.ToString(), ex.Message));

                State = WorkflowState.Error;
                this.LastError = ex.Message;
                this.ErrorDetails = ex.ToString();
                throw;
            }

            // A Stop action only raises Suspending; State stays Running, and any remaining actions
            // are still queued.
            if (agentAction.Stop)
            {
                Suspending = true;
                _logger.LogInformation(Events.WorkflowStopped, EventLogMessages.WorkflowStopped, _context.Name, _context.Id);
            }

            // Done is reached only after the last queued action completes without throwing,
            // because the action was dequeued before it ran.
            if (_queue.IsEmpty)
            {
                this.State = WorkflowState.Done;
                this._log.Info($"Workflow is done. {this._context.Name} ({this._context.Id})");
                _logger.LogInformation(Events.WorkflowCompleted, EventLogMessages.WorkflowCompletedSuccessfully, _context.Name, _context.Id);
            }
        }
        return result;
    }
    /// <summary>
    /// Reads each argument name as a field of the context through reflection. A name with no
    /// matching public field gives null, which prints as an empty value after "name = ".
    /// </summary>
    string GetActionParameters(AgentAction agentAction)
    {
        return string.Join("\r\n",
            agentAction.ArgumentNames.Select(name =>
                $"{name} = {GetPrintableValue(name, (arg) => _context.GetType().GetField(arg)?.GetValue(_context))}"));
    }
    /// <summary>
    /// Lists every entry of the parameter dictionary for the log, with sensitive names masked.
    /// </summary>
    string GetCommandParameters(Command command)
    {
        return string.Join("\r\n",
            ((Dictionary<string, object>)command.Parameters).Select(arg => $"{arg.Key} = {GetPrintableValue(arg.Key, (a) => ((Dictionary<string, object>)command.Parameters).TryGetValue(a, out var val) ? val : null)}"));
    }
    string? GetPrintableValue(string name, Func<string, object?> getter)
    {
        // Masking happens before the getter is called, so a sensitive value is never read, let
        // alone formatted.
        if (IsSensitiveParam(name)) return "***";
        var val = getter(name);
        // Each location becomes one line: a location with path P, account A and alternate paths X
        // and Y prints as "P A aux: X aux: Y".
        if (val is BackupLocation[] locations)
        {
            return string.Join("\r\n", locations.Select(l =>
                {
                    var s = l.path;
                    if (!string.IsNullOrEmpty(l.account))
                    {
                        s += " " + l.account;
                    }

                    if (l.alternatePath?.Any() == true)
                    {
                        foreach (var altPath in l.alternatePath)
                        {
                            s += " aux: " + altPath;
                        }
                    }

                    return s;
                }));
        }
        else if (val is string[] strings)
        {
            // String arrays are joined with "; " so they stay on one line.
            return string.Join("; ", strings);
        }
        return val?.ToString();
    }
    bool IsSensitiveParam(string name)
    {
        // Case-insensitive substring test, so names such as DsrmPassword or PASSWORD_HASH are both
        // masked.
        return name.Contains("password", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The token source is the only resource this class disposes; the flag makes repeated calls do
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            _cancelTokenSource?.Dispose();
            disposedValue = true;
        }
    }
    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
