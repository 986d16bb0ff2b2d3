/*
 * Wraps a PowerShell runspace or runspace pool and offers two execution paths. The pipeline path
 * (InvokePipeScript, InvokePipeCommand, TryInvokePipeCommand) creates a pipeline on the runspace
 * under a lock. The other path (InvokeScript, InvokeCommand, InvokeCommandAsync) reuses one
 * PowerShell object, clearing its command list before each call. Both paths turn the first
 * StatusCodeException found among inner exceptions into the thrown exception, and fold the error
 * records of non-terminating errors into a single exception. The pipeline, variable and
 * remote-import methods go through the runspace field, which only the single-runspace constructor
 * sets. Every output stream of the PowerShell object is logged at debug level until Dispose
 * unsubscribes it.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.PowerShell
{
    /// <inheritdoc/>
    public class ShellSession : IShellSession, IDisposable
    {
        private readonly ILog logger;
        private readonly PowerShellSettings settings;
        private readonly IPerfCounterService perfCounterService;
        /// <summary>
        /// Held by the pipeline methods so that this instance never runs two of its pipelines on
        /// the runspace at once; InvokeScript, InvokeCommand and InvokeCommandAsync do not take it.
        /// </summary>
        private readonly object runspaceLock = new object();

        /// <summary>
        /// Not thread-safety.
        /// </summary>
        private Runspace runspace;

        /// <summary>
        /// Set only by the pool constructor; IsValid falls back to its state when no single
        /// runspace is held.
        /// </summary>
        private RunspacePool runspacePool;
        /// <summary>
        /// One PowerShell object reused by every InvokeScript and InvokeCommand call; its Commands
        /// are cleared first so earlier commands are not run again.
        /// </summary>
        private System.Management.Automation.PowerShell shell;
        /// <summary>
        /// The last session created by ImportRemoteSession; Dispose releases it, and so does the
        /// URI overload before it replaces it.
        /// </summary>
        private IRemoteSession remoteSession;
        /// <summary>
        /// Kept so that UnSubscribeLoggerHandler can remove the same delegate instance it added.
        /// </summary>
        private EventHandler<DataAddingEventArgs> _loggerEventHandler;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="runspace">PowerShell runspace instance.</param>
        public ShellSession(Runspace runspace, PowerShellSettings settings, ILog logger, IPerfCounterService perfCounterService)
        {
            this.logger = logger;
            this.runspace = runspace;
            this.settings = settings;
            this.perfCounterService = perfCounterService;

            // Bound to the same runspace, so InvokeScript and the pipeline methods share variables
            // and imported commands.
            this.shell = System.Management.Automation.PowerShell.Create(runspace);
            this.SubscribeLoggerHandler();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="runspacePool">PowerShell runspace instance.</param>
        public ShellSession(RunspacePool runspacePool, PowerShellSettings settings, ILog logger, IPerfCounterService perfCounterService)
        {
            this.logger = logger;
            this.runspacePool = runspacePool;
            this.settings = settings;
            this.perfCounterService = perfCounterService;

            // With a pool, each invocation of the PowerShell object draws a runspace from the
            // pool.
            this.shell = System.Management.Automation.PowerShell.Create();
            this.shell.RunspacePool = runspacePool;
            this.SubscribeLoggerHandler();
        }

        /// <inheritdoc/>
        public bool IsAvailable => this.runspace?.RunspaceAvailability == RunspaceAvailability.Available;

        /// <inheritdoc/>
        public bool IsValid => this.runspace != null
            ? this.runspace.RunspaceStateInfo.State == RunspaceState.Opened
            : this.runspacePool?.RunspacePoolStateInfo.State == RunspacePoolState.Opened;

        /// <inheritdoc/>
        public int Id => this.runspace?.Id ?? default;

        /// <inheritdoc/>
        public string Name => this.runspace?.Name;

        /// <inheritdoc/>
        public void SetVariable(string name, object value) =>
            this.runspace.SessionStateProxy.SetVariable(name, value);

        /// <inheritdoc/>
        public object GetVariable(string name) =>
            this.runspace.SessionStateProxy.GetVariable(name);

        /// <inheritdoc/>
        public IEnumerable<IShellObject> InvokeFunction(string scriptName, string function, IEnumerable<string> parameters = null)
        {
            // Dot-sourcing loads the script's functions into the current scope so the call after
            // the semicolon can find them; e.g. "./tools.ps1", "Get-X", ["-A", "1"] gives ".
            // ./tools.ps1; Get-X -A 1".
            var invoke = $". {scriptName}; {function}";
            // Parameters are appended as raw text joined by spaces, with no quoting; a null or
            // empty list adds nothing.
            if (parameters != null && parameters.Any())
            {
                invoke += $" {string.Join(' ', parameters)}";
            }

            return this.InvokePipeScript(invoke);
        }

        /// <inheritdoc/>
        public IEnumerable<IShellObject> InvokePipeScript(string script)
        {
            lock (this.runspaceLock)
            {
                // The pipeline is disposed when the lock block ends, after InvokePipe has copied
                // its results into an array.
                using var pipeline = this.runspace.CreatePipeline(script);
                return this.InvokePipe(pipeline);
            }
        }

        /// <inheritdoc/>
        public IEnumerable<IShellObject> InvokePipeCommand(string command, IDictionary parameters = null)
        {
            // When an error is present it is thrown and any objects the command did produce are
            // dropped.
            var result = this.TryInvokePipeCommand(command, parameters);
            if (result.Error != null)
            {
                throw result.Error;
            }

            return result.Objects;
        }

        /// <inheritdoc/>
        public IEnumerable<IShellObject> InvokePipeCommand(IEnumerable<PipelineCommand> commands, IEnumerable input)
        {
            var result = this.TryInvokePipeCommand(commands, input);
            if (result.Error != null)
            {
                throw result.Error;
            }

            return result.Objects;
        }

        /// <inheritdoc/>
        public ShellResult TryInvokePipeCommand(string command, IDictionary parameters = null) =>
            TryInvokePipeCommand(new[]{
                new PipelineCommand {
                    // A single command with no pipeline input.
                    Command = command,
                    Parameters = parameters
                }
            });

        /// <summary>
        /// Commands are added in the given order, so each one receives the output of the previous
        /// one.
        /// </summary>
        private ShellResult TryInvokePipeCommand(IEnumerable<PipelineCommand> commands, IEnumerable input = null)
        {
            lock (this.runspaceLock)
            {
                using var pipeline = this.runspace.CreatePipeline();
                foreach (var item in commands)
                {
                    var cmd = new Command(item.Command);
                    if (item.Parameters != null)
                    {
                        foreach (var key in item.Parameters.Keys)
                        {
                            // Keys are read as strings, and only the exact, case-sensitive key
                            // ScriptBlock gets special handling.
                            var paramKey = key as string;
                            if (paramKey == "ScriptBlock")
                            {
                                // The string value is compiled into a ScriptBlock, because cmdlets
                                // taking a ScriptBlock parameter are given a script block object
                                // rather than text.
                                cmd.Parameters.Add(paramKey, ScriptBlock.Create(item.Parameters[key] as string));
                            }
                            else
                            {
                                cmd.Parameters.Add(paramKey, item.Parameters[key]);
                            }
                        }
                    }

                    pipeline.Commands.Add(cmd);
                }

                // Execute the commands
                return this.TryInvokePipe(pipeline, input);
            }
        }

        /// <inheritdoc/>
        public IEnumerable<IShellObject> InvokeScript(string script)
        {
            // AddScript appends, so without clearing, the previous call's commands would run
            // again.
            this.shell.Commands.Clear();
            this.shell.AddScript(script);

            return this.InvokeShell();
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<IShellObject>> InvokeCommandAsync(string command, IDictionary parameters = null)
        {
            // Unlike InvokeCommand, this method neither converts a ScriptBlock key nor turns the
            // error stream into an exception.
            this.shell.Commands.Clear();
            this.shell.AddCommand(command);

            if (parameters != null)
            {
                this.shell.AddParameters(parameters);
            }

            // The awaited output collection is copied into an array of wrapped objects.
            var result = await this.shell.InvokeAsync();
            return result.Select(item => new ShellObject(item)).ToArray();
        }

        /// <inheritdoc/>
        public IEnumerable<IShellObject> InvokeCommand(string command, IDictionary parameters = null)
        {
            this.shell.Commands.Clear();
            this.shell.AddCommand(command);

            if (parameters != null)
            {
                foreach (var key in parameters.Keys)
                {
                    var paramKey = key as string;
                    if (paramKey == "ScriptBlock")
                    {
                        this.shell.AddParameter(paramKey, ScriptBlock.Create(parameters[key] as string));
                    }
                    else
                    {
                        this.shell.AddParameter(paramKey, parameters[key]);
                    }
                }
            }

            return this.InvokeShell();
        }

        /// <inheritdoc/>
        public void ImportRemoteSession(string computer, TimeSpan connectTimeout, System.Net.NetworkCredential credential = null)
        {
            // OpenTimeout is given in milliseconds, so a 30-second connectTimeout becomes 30000.
            var sessionOption = new Dictionary<string, object> { { "OpenTimeout", connectTimeout.TotalMilliseconds } };
            // BaseObject unwraps the PSObject so that New-PSSession receives the underlying
            // session option object.
            var shellObject = this.InvokePipeCommand("New-PSSessionOption", sessionOption).FirstOrDefault();
            var invokeParams = new Dictionary<string, object>
                {
                    { "ComputerName", computer },
                    { "SessionOption", shellObject.BaseObject }
                };

            if (credential != null)
            {
                // The credential's SecurePassword is passed through as is, so the password is
                // never handled as plain text here.
                invokeParams["Credential"] = new PSCredential(credential.UserName, credential.SecurePassword);
            }

            // This overload creates the session only and does not import its commands.
            this.remoteSession = new RemoteSession(this.logger, this, this.InvokePipeCommand("New-PSSession", invokeParams).FirstOrDefault());
            this.logger.Info($"Remote session to '{computer}' is created");
        }

        /// <inheritdoc/>
        public void ImportRemoteSession(
            string uri,
            string configName,
            System.Net.NetworkCredential credential = null,
            string prefix = null,
            string authentication = null,
            bool allowRedirection = true,
            IDictionary<string, object> additionalImportParams = null)
        {
            var invokeParams = new Dictionary<string, object>
            {
                { "ConnectionUri", uri },
                { "ConfigurationName", configName }
            };

            if (credential != null)
            {
                invokeParams["Credential"] = new PSCredential(credential.UserName, credential.SecurePassword);
                // Authentication is sent only together with a credential, defaulting to Basic;
                // without a credential the authentication argument is ignored.
                invokeParams["Authentication"] = authentication ?? "Basic";
            }

            if (allowRedirection)
            {
                // Added by name with a null value, the same form used for AllowClobber below.
                invokeParams["AllowRedirection"] = null;
            }

            // The previous session is released before a new one is created.
            this.remoteSession?.Dispose();
            this.remoteSession = new RemoteSession(this.logger, this, this.InvokePipeCommand("New-PSSession", invokeParams).FirstOrDefault());

            var importParams = new Dictionary<string, object>();
            importParams.Add("Session", this.remoteSession.BaseObject);
            // AllowClobber lets imported commands take over the names of existing local commands.
            importParams.Add("AllowClobber", null);

            if (!string.IsNullOrEmpty(prefix))
            {
                // Prefix is inserted into the noun of each imported command name, keeping it apart
                // from local commands.
                importParams.Add("Prefix", prefix);
            }

            if (additionalImportParams != null)
            {
                foreach(var item in additionalImportParams)
                {
                    // The indexer replaces existing keys, so caller entries override the defaults,
                    // including Session and AllowClobber.
                    importParams[item.Key] = item.Value;
                }
            }

            // The output is discarded; only a thrown error reaches the caller.
            this.InvokePipeCommand("Import-PSSession", importParams);
        }

        /// <inheritdoc/>
        public IRemoteInvoke CreateRemoteInvoke(string computer, System.Net.NetworkCredential credential = null, string sessionNamePrefix = null) =>
            new RemoteInvoke(this.logger, this, this.perfCounterService, computer, this.settings, credential, sessionNamePrefix);

        private IEnumerable<IShellObject> InvokePipe(Pipeline pipe)
        {
            var result = this.TryInvokePipe(pipe);
            if (result.Error != null)
            {
                throw result.Error;
            }

            return result.Objects;
        }

        /// <summary>
        /// input is passed to Pipeline.Invoke as the input objects of the first command; null means
        /// the pipeline gets no input.
        /// </summary>
        private ShellResult TryInvokePipe(Pipeline pipe, IEnumerable input = null)
        {
            var result = new ShellResult();
            var objects = default(System.Collections.ObjectModel.Collection<PSObject>);

            try
            {
                objects = pipe.Invoke(input);
            }
            catch(Exception ex)
            {
                // The inner-exception chain is searched so callers see the StatusCodeException
                // rather than its wrapper; otherwise the bare throw rethrows the original
                // exception with its stack.
                var normalizedEx = ex.FindInnerException<StatusCodeException>();
                if(normalizedEx != null)
                {
                    throw normalizedEx;
                }

                throw;
            }

            // Non-terminating errors do not throw here; they are collected into result.Error while
            // the objects are still returned alongside it.
            if (pipe.HadErrors && pipe != null && pipe.Error.Count > 0)
            {
                ShellException exception = null;
                foreach (var error in pipe.Error.ReadToEnd().OfType<PSObject>())
                {
                    if (error.BaseObject is ErrorRecord record)
                    {
                        // Each later ErrorRecord is translated with the exception built so far,
                        // folding all records into one exception; stream items that are not
                        // ErrorRecords are skipped, leaving Error null if none match.
                        exception = exception == null ? record.Translate() : record.Translate(exception);
                    }
                }

                result.Error = exception;
            }

            // Null output items are dropped here, which InvokeShell does not do.
            result.Objects = objects.Where(e => e != null).Select(item => new ShellObject(item)).ToArray();
            return result;
        }

        private IEnumerable<IShellObject> InvokeShell()
        {
            var objects = default(System.Collections.ObjectModel.Collection<PSObject>);

            try
            {
                objects = this.shell.Invoke();
            }
            catch(Exception ex)
            {
                var normalizedEx = ex.FindInnerException<StatusCodeException>();
                if(normalizedEx != null)
                {
                    throw normalizedEx;
                }

                throw;
            }

            // Unlike TryInvokePipe, errors are thrown directly, and no objects are returned when
            // any error record translates to an exception.
            if (this.shell.HadErrors)
            {
                if (this.shell.Streams?.Error != null)
                {
                    Exception exception = null;

                    foreach (var error in this.shell.Streams.Error)
                    {
                        exception = exception == null ? error.Translate() : error.Translate(exception);
                    }

                    // If HadErrors is set but the error stream yields no exception, the objects
                    // are still returned.
                    if (exception != null)
                    {
                        throw exception;
                    }
                }
            }

            return objects.Select(item => new ShellObject(item)).ToArray();
        }

        private void SubscribeLoggerHandler()
        {
            if (this.shell == null)
            {
                return;
            }

            // Each item added to any stream is logged with a "PS> " prefix.
            this._loggerEventHandler = (object sender, DataAddingEventArgs e) =>
            {
                if (e != null)
                {
                    this.logger.Debug($"PS> {e.ItemAdded}");
                }
            };

            // Reflection is used because each stream is a data collection of a different item
            // type, so no single static type exposes all their DataAdding events.
            var streamProperties = this.shell.Streams.GetType().GetProperties();
            foreach (var item in streamProperties)
            {
                var dataStream = item.GetValue(this.shell.Streams);
                var eventInfo = dataStream.GetType().GetEvent("DataAdding");
                eventInfo.AddEventHandler(dataStream, this._loggerEventHandler);
            }
        }

        /// <summary>
        /// Removes the delegate added by SubscribeLoggerHandler and clears the field, so a second
        /// call returns early.
        /// </summary>
        private void UnSubscribeLoggerHandler()
        {
            if (this.shell == null || this._loggerEventHandler == null)
            {
                return;
            }

            var streamProperties = this.shell.Streams.GetType().GetProperties();
            foreach (var item in streamProperties)
            {
                var dataStream = item.GetValue(this.shell.Streams);
                var eventInfo = dataStream.GetType().GetEvent("DataAdding");
                eventInfo.RemoveEventHandler(dataStream, this._loggerEventHandler);
            }

            this._loggerEventHandler = null;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Each resource is released in its own try block so that a failure in one is only
            // logged and does not skip the rest; the remote session goes first, while the runspace
            // and shell still exist.
            try
            {
                this.remoteSession?.Dispose();
                this.remoteSession = null;
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to release remote session: {ex.Message}");
            }

            try
            {
                // Only the single runspace is disposed here; the runspace pool is not disposed by
                // this method.
                this.runspace?.Dispose();
                this.runspace = null;
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to release runspace: {ex.Message}");
            }

            try
            {
                // The handlers are removed while the shell and its streams are still alive, before
                // the shell is disposed.
                this.UnSubscribeLoggerHandler();

                this.shell?.Dispose();
                this.shell = null;
            }
            catch (Exception ex)
            {
                this.logger.Warn($"Failed to release shell: {ex.Message}");
            }
        }
    }
}
