/*
 * Runs PowerShell scripts either in this process, on a PowerShell instance built from PSConfig, or
 * in a separate powershell.exe whose CLIXML output is parsed back into objects. Both paths send
 * error, warning, progress, information and other stream items through ReportMessage, which writes
 * each to the log and, when an OperationContext is set, to that context. In-process runs attach
 * one DataAdding handler to every stream collection before invoking and detach it afterwards.
 * Out-of-process runs write the script to a temp file, read both redirected pipes through a
 * blocking queue and turn error records into exceptions, keeping them in _allErrors for GetErrors
 * and ThrowOnLastError.
 */
namespace Cyverex.Agent.ForestRecovery.Common
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Cyverex.Agent.ForestRecovery.Common.Contracts;
    using log4net;
    using Microsoft.Extensions.Options;
    using Microsoft.PowerShell;
    using Newtonsoft.Json;

    public class PowerShellScriptEngine : IPowerShellEngine
    {
        /// <summary>
        /// Used when scheduling Task.Run, when queuing out-of-process lines, and linked into the
        /// out-of-process timeout, where it also tells caller cancellation apart from a timeout.
        /// </summary>
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        /// <summary>
        /// Replaced with a new list at the start of each out-of-process run and filled with error
        /// records from both pipes; in-process runs never touch it.
        /// </summary>
        private List<ErrorRecord> _allErrors = new();

        private ILog _log;
        /// <summary>
        /// May be null, in which case CreateShell falls back to a default PowerShell instance.
        /// </summary>
        private PSConfig _psConfig;

        public PowerShellScriptEngine(ILog log, IOptions<PSConfig> options)
        {
            this._log = log;
            this._psConfig = options.Value;
        }

        /// <summary>
        /// Optional; every use below is null-conditional, so reporting to it is skipped when unset.
        /// </summary>
        public IOperationContext OperationContext { get; set; }

        /// <summary>
        /// Only the first converted result is returned, or default(T) when the script produces
        /// none; the token only affects whether the task starts.
        /// </summary>
        public Task<T> InvokePSScriptAsync<T>(string script, bool useOutOfProc = false)
        {
            return Task.Run(() => useOutOfProc
                ? this.InvokeOutOfProcessPSScript<T>(script).FirstOrDefault()
                : this.InvokePSScript<T>(script).FirstOrDefault()
                , this.CancellationToken);
        }

        public Task<IEnumerable<PSObject>> ExecuteScriptAsync(string script)
        {
            // ToArray forces the enumeration inside the task, so the returned task holds a
            // complete result rather than a deferred query.
            return Task.Run(() => (IEnumerable<PSObject>)this.InvokePSScript<PSObject>(script).ToArray(), this.CancellationToken);
        }

        /// <summary>
        /// For each non-null item, takes the value of the first listed property that exists and is
        /// non-null, and drops items where none match; e.g. names ("Name","DNSHostName") on an item
        /// with Name null and DNSHostName "dc1" yield "dc1".
        /// </summary>
        public IEnumerable<object> GetArray(IEnumerable<PSObject> output, params string[] propertyNames)
        {
            return output
                .Where(item => item != null)
                .Select(item => propertyNames.Select(name => item.Properties[name]?.Value).FirstOrDefault(value => value != null))
                .Where(value => value != null)
                .ToArray();
        }

        /// <summary>
        /// Each call builds and disposes its own shell, so no runspace state carries over between
        /// scripts.
        /// </summary>
        public object? InvokePSScript(string script)
        {
            using var shell = CreateShell();
            return ShellInvoke<object>(shell, script).FirstOrDefault();
        }

        public IEnumerable<T> InvokePSScript<T>(string script)
        {
            using var shell = CreateShell();
            return ShellInvoke<T>(shell, script);
        }

        /// <summary>
        /// A policy string that is null or does not parse leaves the default execution policy;
        /// configured modules are imported when the shell's runspace opens.
        /// </summary>
        private PowerShell CreateShell()
        {
            if (this._psConfig == null)
                return PowerShell.Create();

            var state = InitialSessionState.CreateDefault();

            if (Enum.TryParse(this._psConfig.ExecutionPolicy, out ExecutionPolicy policy))
                state.ExecutionPolicy= policy;

            if (this._psConfig.Modules != null && this._psConfig.Modules.Length > 0)
                state.ImportPSModule(this._psConfig.Modules);

            return PowerShell.Create(state);
        }

        /// <summary>
        /// Typed records are matched before the default case; anything else, including ordinary
        /// output objects from the in-process handler and DebugRecord objects from the
        /// out-of-process path, is logged and reported at Debug severity, and null is ignored.
        /// </summary>
        private void ReportMessage(object item)
        {
            switch (item)
            {
                case ErrorRecord errorRecord:
                    this._log.Error(errorRecord.ErrorDetails?.Message ?? errorRecord.ToString(), errorRecord.Exception);
                    this.OperationContext?.Report(errorRecord.ErrorDetails?.Message ?? errorRecord.ToString(), Contracts.Severity.Error);
                    break;

                case WarningRecord warningRecord:
                    this._log.Warn(warningRecord.Message);
                    this.OperationContext?.Report(warningRecord.Message, Severity.Warning);
                    break;

                case ProgressRecord prog:
                    this._log.Info(JsonConvert.SerializeObject(prog));
                    this.OperationContext?.ReportProgress(prog.Activity, prog.StatusDescription, prog.PercentComplete, prog.CurrentOperation);
                    break;

                case InformationRecord inforecord:
                    this._log.Info(inforecord.ToString());
                    this.OperationContext?.Report(inforecord.ToString(), Severity.Informational);
                    break;

                case null:
                    break;

                default:
                    var message = item;
                    this._log.Debug(message);
                    this.OperationContext?.Report(message?.ToString(), Contracts.Severity.Debug);

                    break;
            }
        }

        private IEnumerable<T> ShellInvoke<T>(PowerShell shell, string script)
        {
            // Runs for every item added to any stream, output included, and then calls
            // ThrowIfCancelled so the context can stop the work from inside a stream callback.
            EventHandler<DataAddingEventArgs>? handleDataAdding = (sender, e) =>
            {
                if (e != null)
                    ReportMessage(e.ItemAdded);

                this.OperationContext?.ThrowIfCancelled();
            };

            try
            {
                // Attaches the same delegate instance to each stream collection found by
                // reflection; the finally block needs that same instance to detach it.
                foreach (var prop in shell.Streams.GetType().GetProperties())
                {
                    var value = prop.GetValue(shell.Streams);
                    value.GetType().GetEvent("DataAdding").AddEventHandler(value, handleDataAdding);
                }

                this._log.Info(script);
                var all = shell.AddScript(script).Invoke();

                // Only the first error record is surfaced: its exception is rethrown as is,
                // otherwise its text goes into an ApplicationFailedException; every error was
                // already reported through the handler.
                if (shell.HadErrors && shell.Streams.Error != null && shell.Streams.Error.Any())
                {
                    // Send error information back to client
                    var error = shell.Streams.Error .FirstOrDefault();

                    if (error?.Exception != null)
                        throw error.Exception;

                    throw new ApplicationFailedException(error?.ToString());
                }

                // PSObject[] yields one element holding the whole output array; PSObject yields
                // the wrapped objects; any other T unwraps BaseObject and keeps matching items, so
                // with T string an output of "a" and 5 yields only "a".
                if (typeof(T) == typeof(PSObject[]))
                {
                    var array = all.ToArray();
                    return new T[] { (T)(object)array };
                }
                else if (typeof(T) == typeof(PSObject))
                {
                    return all.OfType<T>();
                }

                return all.Select(a => a?.BaseObject).OfType<T>();
            }
            finally
            {
                foreach (var prop in shell.Streams.GetType().GetProperties())
                {
                    var value = prop.GetValue(shell.Streams);
                    value.GetType().GetEvent("DataAdding").RemoveEventHandler(value, handleDataAdding);
                }
            }
        }

        /// <summary>
        /// Same three-way conversion as ShellInvoke, applied to the child process output; timeout
        /// is in seconds, 1800 by default.
        /// </summary>
        public IEnumerable<T> InvokeOutOfProcessPSScript<T>(string script, int timeout = 1800)
        {
            var results = this.InvokeOutOfProcessPSScript(script, timeout);
            if (typeof(T) == typeof(PSObject[]))
            {
                var array = results.ToArray();
                return new T[] { (T)(object)array };
            }
            else if (typeof(T) == typeof(PSObject))
            {
                return results.OfType<T>();
            }

            return results.Select(a => a.BaseObject).OfType<T>();
        }

        /// <summary>
        /// Executes a provided PowerShell script in another Process. This is preferable over runspaces because the error records that get thrown are missing information
        /// about where the error occious. This runs the script via a umanaged command line process, messages are than serialized to xml and deserialized in the current process
        /// </summary>
        /// <exception cref="ApplicationException"></exception>
        /// <exception cref="TimeoutException"></exception>
        public IEnumerable<PSObject> InvokeOutOfProcessPSScript(string script, int timeout = 1800)
        {
            // The script is written to this .ps1 path, which the finally block deletes whether the
            // run succeeds or fails.
            string fileName = Path.GetTempFileName() + ".ps1";

            try
            {
                this._log.Debug(script);

                using (StreamWriter writer = File.CreateText(fileName))
                {
                    writer.Write(script);
                }

                // At runtime, the C# file will be loaded as a resource into memory and then invoked as power shell script, the Invoke method
                // is the entry point into powershell for the console window

                string csharpCode = new StreamReader(GetType().Assembly.GetManifestResourceStream("Cyverex.Agent.ForestRecovery.Common.PowerShell.PSEngine.cs")).ReadToEnd();
                // Doubling single quotes escapes the path for the single-quoted literal in the
                // wrapper command.
                var quotedFileName = fileName.Replace("'", "''");
                // The wrapper compiles the embedded C# with Add-Type, reads the script file raw,
                // calls the compiled type's static Invoke on it, and rethrows the inner exception
                // so the reflective call wrapper does not hide the real error.
                string base64EncodedCommand = $@"$PSEngine=Add-Type -TypeDefinition '{csharpCode}' -Language CSharp -PassThru
                    $sb = gc '{quotedFileName}' -Raw
                    try{{ return $PSEngine::Invoke($sb)}} catch {{ throw $_.Exception.InnerException }}
                ";
                // -encodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces.
                var encodedCommnd = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(base64EncodedCommand));

                // -OutputFormat XML makes the child write its streams as CLIXML, which the reader
                // below parses line by line.
                var psinfo = new ProcessStartInfo(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe")
                {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = @"C:\Windows\System32\WindowsPowerShell\v1.0",
                    Arguments = $"-ExecutionPolicy RemoteSigned -NoLogo -NoProfile -NonInteractive -OutputFormat XML -encodedCommand {encodedCommnd}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = false
                };


                var process = new Process() { StartInfo = psinfo };

                var _queue = new BlockingCollection<(StreamId STREAM, string DATA)>();
                // Each pipe signals its end with a null Data event, so both must arrive before the
                // queue is closed.
                int isCompleteCounter = 2; // Going to receive two methods on pipline STDOUT and STDERR

                // Lines starting with "<Obj" are queued for parsing; other non-empty lines are
                // only logged; it returns false only on the null that ends a pipe.
                bool received(StreamId streamuNum, string? data)
                {

                    if (!String.IsNullOrEmpty(data))
                    {
                        if (data.StartsWith("<Obj"))
                        {
                            try
                            {
                                // If the caller cancels while adding, the exception is swallowed
                                // and the line is dropped; the consumer loop handles the
                                // cancellation.
                                _queue.Add((streamuNum, data), this.CancellationToken); // wait helps ensure run in sequence
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                        else
                        {
                            _log.Debug($"{streamuNum} {data}");
                        }
                    }

                    return data != null;
                }

                bool tryComplete()
                {
                    // Interlocked is used because the stdout and stderr handlers fire on separate
                    // threads; CompleteAdding runs only once both have ended, which lets the
                    // consuming loop finish.
                    var done = Interlocked.Decrement(ref isCompleteCounter) == 0;

                    if (done)
                    {
                        _queue.CompleteAdding();
                    }

                    return done;
                }

                process.OutputDataReceived += (s, e) =>
                {
                    var done = !received(StreamId.STDOUT, e.Data) ? tryComplete() : true;
                };

                process.ErrorDataReceived += (s, e) =>
                {
                    var done = !received(StreamId.STDERR, e.Data) ? tryComplete() : true;
                };


                // Handlers are attached before Start, and asynchronous reading begins right after
                // it.
                process.Start();
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();

                var output = new List<PSObject>();
                var errorOutput = new List<ErrorRecord>();
                _allErrors = new List<ErrorRecord>();

                // Fires on either caller cancellation or the timeout; e.g. timeout 1800 gives
                // 1,800,000 ms.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(this.CancellationToken);
                timeoutCts.CancelAfter(timeout * 1000);

                try
                {
                    // Consumes until both streams have ended or the timeout elapses; the
                    // WaitForExit timeout below applies after output is closed.
                    foreach (var item in _queue.GetConsumingEnumerable(timeoutCts.Token))
                    {
                        var stream = item.STREAM;
                        var data = item.DATA;

                        // One queued line can deserialize into several objects, each handled
                        // separately.
                        foreach (var deserialized in this.TryDeserialize(data))
                        {
                            if (deserialized is ProgressRecord progress)
                            {
                                this.ReportMessage(progress);
                                continue;
                            }

                            var psObject = deserialized as PSObject;

                            if (psObject != null)
                            {
                                // Records are told apart by their deserialized type names; error
                                // records from STDERR become failures, while those from STDOUT are
                                // only reported and recorded.
                                if (psObject.TypeNames.Contains("Deserialized.System.Management.Automation.ErrorRecord"))
                                {
                                    // Rebuilds the record through the target type's non-public
                                    // static FromPSObjectForRemoting, found by reflection.
                                    var errorRecord = this.ConvertFromPSObject<ErrorRecord>(psObject);

                                    this.ReportMessage(errorRecord);

                                    if (stream == StreamId.STDERR)
                                    {
                                        errorOutput.Add(errorRecord);
                                    }

                                    this._allErrors.Add(errorRecord);
                                }
                                else if (psObject.TypeNames.Contains("Deserialized.System.Management.Automation.InformationRecord"))
                                {
                                    var infoRecord = this.ConvertFromPSObject<InformationRecord>(psObject);
                                    this.ReportMessage(infoRecord);
                                }
                                else if (psObject.TypeNames.Contains("Deserialized.System.Management.Automation.WarningRecord"))
                                {
                                    var warnRecord = new WarningRecord(psObject);
                                    this.ReportMessage(warnRecord);
                                }
                                else if (psObject.TypeNames.Contains("Deserialized.System.Management.Automation.DebugRecord"))
                                {
                                    this.ReportMessage(psObject);
                                }
                                else if (psObject.TypeNames.Contains("Deserialized.System.Management.Automation.VerboseRecord"))
                                {
                                    // Verbose records are only logged, never reported to the
                                    // context.
                                    _log.Debug(deserialized);
                                }
                                else if (stream == StreamId.STDOUT)
                                {
                                    output.Add(psObject);
                                }
                            }
                            else
                            {
                                // Deserialized values that are not PSObject are wrapped so the
                                // output list stays uniform.
                                if (stream == StreamId.STDOUT && deserialized != null)
                                    output.Add(PSObject.AsPSObject(deserialized));
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // The child is killed first; if the caller's token is not cancelled, the
                    // linked token must have fired from the timeout, so a TimeoutException is
                    // thrown instead.
                    process.Kill();
                    if (!this.CancellationToken.IsCancellationRequested)
                        throw new TimeoutException();
                    throw;
                }

                // A second wait of the same length applies after both pipes have closed.
                var result = process.WaitForExit(timeout * 1000);

                if (!result)
                {
                    throw new TimeoutException();
                }

                this._log.Debug($"Process has exited {process.HasExited}, Exit Code {process.ExitCode}, Errors {this._allErrors.Count()}");

                // A nonzero exit code or any STDERR error fails the run; a single error rethrows
                // its exception or its text, and several are joined with newlines into one
                // ApplicationException.
                if (process.ExitCode != 0 || errorOutput.Any())
                {
                    if (errorOutput.Count() == 1)
                        throw errorOutput[0].Exception ?? new ApplicationException(errorOutput[0].ToString());

                    throw new ApplicationException(String.Join("\n", errorOutput.Select(a => a.ToString())));
                }

                return output;
            }
            finally
            {
                this.Cleanup(fileName);
            }
        }

        /// <summary>
        /// Delete failures are logged at Debug and swallowed, so cleanup never replaces the run's
        /// result or exception.
        /// </summary>
        private void Cleanup(string filePath)
        {
            try { File.Delete(filePath); } catch (Exception e) { this._log.Debug(e); }
        }

        /// <summary>
        /// Reflects only the most recent out-of-process run.
        /// </summary>
        public IEnumerable<T> GetErrors<T>()
        {
            return this._allErrors.OfType<T>();
        }

        /// <summary>
        /// Throws only when the last recorded error carries a RemoteException; otherwise it does
        /// nothing.
        /// </summary>
        public void ThrowOnLastError()
        {
            if (this.GetErrors<ErrorRecord>().ToList().LastOrDefault()?.Exception is RemoteException re)
                throw re;
        }

        /// <summary>
        /// The results from the process are CLIXML, deserialize them back to powershell objects and eventually back to the original objects
        /// </summary>
        private IEnumerable<object> TryDeserialize(string xmlData)
        {
            // A line that fails to parse is logged and yields an empty sequence, so one bad line
            // does not stop the run.
            try
            {
                return (object[])PSSerializer.DeserializeAsList(xmlData);
            }
            catch (Exception ex)
            {
                this._log.Debug("Failed to deserialize data: " + xmlData);
                this._log.Error(ex);
            }

            return new PSObject[0];
        }

        private T ConvertFromPSObject<T>(PSObject psObj)
        {
            return (T)typeof(T).GetMethod("FromPSObjectForRemoting", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { psObj });
        }

        /// <summary>
        /// Tags each queued line with the pipe it came from.
        /// </summary>
        private enum StreamId
        {
            STDOUT = 1,
            STDERR = 2
        }
    }
}
