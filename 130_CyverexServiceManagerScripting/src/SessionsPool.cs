/*
 * Pools PowerShell shell sessions for script runs, and a semaphore caps how many callers can hold
 * one at the same time at MaxCapacity. To acquire a session, the pool waits on the semaphore and
 * reuses an idle session unless it is older than RecyclePeriod. Otherwise it creates a new
 * session, imports this assembly's cmdlets and runs the embedded init script. Next it registers
 * the requested scripts with their dependencies and sets the Context variable. The caller gets a
 * handle whose disposal returns the session to the idle bag and frees the slot. Each session
 * records which script versions it holds, so unchanged scripts are not registered again when it is
 * reused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Scripting.Commands;
using Cyverex.ServiceManager.Scripting.Contracts;
using Cyverex.ServiceManager.Scripting.Extensions;
using Microsoft.Extensions.Options;

namespace Cyverex.ServiceManager.Scripting;

public class SessionsPool : ISessionsPool, IDisposable
{
    private readonly ConcurrentBag<IShellSession> _availableSessions = new();
    private readonly IShellSessionFactory _shellFactory;
    private readonly SemaphoreSlim _sessionsSemaphore;
    private bool _isDisposed;
    private readonly string _sessionInitScript;
    private readonly ScriptingOptions _options;

    public SessionsPool(IShellSessionFactory shellFactory, IOptions<ScriptingOptions> options)
    {
        _shellFactory = shellFactory;
        _options = options.Value;
        // The initial and maximum counts are equal. For example, MaxCapacity 4 lets four callers
        // hold sessions, and a fifth waits until one handle is disposed.
        _sessionsSemaphore = new SemaphoreSlim(options.Value.MaxCapacity, options.Value.MaxCapacity);

        var assembly = Assembly.GetExecutingAssembly();
        // The script is loaded once here and run in every newly created session.
        _sessionInitScript = ResourceUtils.GetResourceAsString(assembly, "Resources/SessionInitialization.ps1");
    }

    public async Task<ISessionsPool.IAcquiredShellSession> AcquireSessionAsync(
        IEnumerable<Schema.Contracts.Models.Scripting.script> scripts, ScriptContext? context = null)
    {
        var shellSession = await AcquireSessionAsync();

        // The handle is created before initialization, so a failing script registration still
        // returns the session and frees the slot.
        var disposeAction = new AcquiredShellSession(shellSession, ReleaseSession);
        try
        {
            InitSessionState(shellSession, scripts, context);
        }
        catch
        {
            disposeAction.Dispose();
            throw;
        }

        return disposeAction;
    }

    private async Task<IShellSession> AcquireSessionAsync()
    {
        // The wait comes before the bag is touched, so no more than MaxCapacity sessions are held
        // at once.
        await _sessionsSemaphore.WaitAsync();

        try
        {
            if (_availableSessions.TryTake(out var shell))
            {
                if (shell.GetVariable("ShellInstanceCreatedAt") is DateTime createdAt)
                {
                    // Example: with a RecyclePeriod of one hour, a session created 61 minutes ago
                    // is disposed and replaced. A session without the timestamp variable is kept.
                    if (DateTime.UtcNow.Subtract(createdAt) > _options.RecyclePeriod)
                    {
                        shell.Dispose();
                        shell = null;
                    }
                }
            }

            if (shell == null)
            {
                shell = await _shellFactory.CreateAsync();
                shell.SetVariable("ShellInstanceCreatedAt", DateTime.UtcNow);
                // Importing this assembly makes cmdlets such as Get-Entity available inside the
                // session.
                shell.InvokePipeScript($"Import-Module '{typeof(GetEntityCmdlet).Assembly.Location}'");
                shell.InvokePipeScript(_sessionInitScript);
            }

            return shell;
        }
        catch
        {
            // On failure the slot is given back here, because no handle exists yet to free it.
            _sessionsSemaphore.Release();
            throw;
        }
    }

    private void ReleaseSession(IShellSession session)
    {
        // The session goes back into the bag before the slot is freed, so the next waiter can pick
        // it up.
        _availableSessions.Add(session);
        _sessionsSemaphore.Release();
    }

    private void InitSessionState(IShellSession session, IEnumerable<Schema.Contracts.Models.Scripting.script> scripts,
        ScriptContext? context = null)
    {
        // Ids are compared without regard to case, so ids that differ only by case count as one
        // script.
        var registered = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        RegisterScriptsWithDependencies(session, scripts, registered);

        // Context is set on every acquisition, replacing the value left by the previous run, even
        // when the new value is null.
        session.SetVariable("Context", context);
    }

    private void RegisterScriptsWithDependencies(IShellSession session,
        IEnumerable<Schema.Contracts.Models.Scripting.script> scripts,
        HashSet<string> registered)
    {
        foreach (var script in scripts)
        {
            // Dependencies are registered depth-first before the script itself. The set skips
            // scripts already handled in this call, so a dependency shared by two scripts is
            // registered once.
            if (!registered.Contains(script.id))
            {
                if (script.dependsOn != null)
                {
                    RegisterScriptsWithDependencies(session, script.dependsOn, registered);
                }

                RegisterScript(session, script, script.dependsOn);
                registered.Add(script.id);
            }
        }
    }

    private static void RegisterScript(IShellSession session, Schema.Contracts.Models.Scripting.script script,
        IEnumerable<Schema.Contracts.Models.Scripting.script>? dependsOn)
    {
        var lastModifiedVariableName = script.GetLastUpdatedVarName();
        var lastModified = session.GetVariable(lastModifiedVariableName) as DateTime?;
        // A script is registered again only when its stored time differs from
        // lastModifiedDateTime, so a reused session keeps unchanged scripts as they are.
        if (lastModified == null || lastModified != script.lastModifiedDateTime)
        {
            var dependentScripts = dependsOn == null
                ? ""
                : string.Join(",", dependsOn.Select(x => $"'{x.GetWrapperScriptName()}'"));

            // The body goes inside a script block literal, and dependencies are passed as wrapper
            // names, for example @('Script1','Script2').
            session.InvokePipeScript(
                $"RegisterScript -Name '{script.GetWrapperScriptName()}' -Script {{\n {script.body} \n}} -Dependencies @({dependentScripts})");

            session.SetVariable(lastModifiedVariableName, script.lastModifiedDateTime);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            // Only the idle sessions in the bag are disposed here; sessions still held by callers
            // are not.
            _sessionsSemaphore.Dispose();
            foreach (var session in _availableSessions)
            {
                session.Dispose();
            }

            _isDisposed = true;
        }
    }

    ~SessionsPool()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Handle given to callers. It calls the pool's release callback with its session and never
    /// disposes the session itself.
    /// </summary>
    private class AcquiredShellSession : ISessionsPool.IAcquiredShellSession, IDisposable
    {
        private readonly Action<IShellSession> _release;
        private readonly IShellSession _session;

        public AcquiredShellSession(IShellSession session, Action<IShellSession> release)
        {
            _release = release;
            _session = session;
        }

        public IShellSession Session => _session;

        public void Dispose()
        {
            _release(_session);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// If the handle is never disposed, the finalizer still hands the session back to the pool.
        /// </summary>
        ~AcquiredShellSession()
        {
            _release(_session);
        }
    }
}
