using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Services PowerShell scritps.
    /// </summary>
    public interface IPowerShellEngine
    {
        /// <summary>
        /// Invokes a PowerShell script with output of multiple objects.
        /// Adds null to the result if the command returns null.
        /// </summary>
        /// <typeparam name="T">
        /// The type parameter.
        /// </typeparam>
        /// <param name="script">
        /// The command to run.
        /// </param>
        /// <param name="useOutOfProc">
        /// If true, command is started as an out of process script.
        /// </param>
        /// <returns>
        /// The output result if any.
        /// </returns>
        Task<T> InvokePSScriptAsync<T>(string script, bool useOutOfProc = false);

        /// <summary>
        /// Invokes a PowerShell script in the runspace and returns all its output objects.
        /// </summary>
        Task<IEnumerable<PSObject>> ExecuteScriptAsync(string script);

        /// <summary>
        /// Reads, from each output object, the value of the first of the named properties that it
        /// holds with a value; objects with none of them are skipped.
        /// </summary>
        IEnumerable<object> GetArray(IEnumerable<PSObject> output, params string[] propertyNames);

        /// <summary>
        /// Invokes a PowerShell script out-of-proc and deserializes any JSON output as objects.
        /// </summary>
        /// <typeparam name="T">
        /// The type parameter.
        /// </typeparam>
        /// <param name="script">
        /// The script to run.
        /// </param>
        /// <param name="timeout">
        /// Operation timeout, in seconds. Default to 1800 seconds (30 mins).
        /// </param>
        /// <returns>
        /// Yielded objects if any, otherwise empty.
        /// </returns>
        IEnumerable<T> InvokeOutOfProcessPSScript<T>(string script, int timeout = 1800);

        /// <summary>
        /// Invokes a PowerShell script in the runspace.
        /// </summary>
        /// <param name="script">
        /// The script to run.
        /// </param>
        /// <returns>
        /// Yielded objects if any, otherwise null.
        /// </returns>
        object InvokePSScript(string script);

        /// <summary>
        /// Invokes a PowerShell script and returns output objects of type T.
        /// </summary>
        /// <typeparam name="T">
        /// The target type.
        /// </typeparam>
        /// <param name="script">
        /// The script to run.
        /// </param>
        /// <returns>
        /// Yielded objects if any, otherwise empty.
        /// </returns>
        IEnumerable<T> InvokePSScript<T>(string script);

        /// <summary>
        /// Gets errors yielded by the runspace output as objects of type T.
        /// </summary>
        /// <typeparam name="T">
        /// The target type.
        /// </typeparam>
        /// <returns>
        /// Null if none, otherwise objects.
        /// </returns>
        IEnumerable<T> GetErrors<T>();

        /// <summary>
        /// Checks the results for last command execution,
        /// throwing an exception if errors were found.
        /// </summary>
        void ThrowOnLastError();

        /// <summary>
        /// Signals cancellation request.
        /// </summary>
        CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Gets or sets the operation context.
        /// </summary>
        IOperationContext OperationContext { get; set; }
    }
}
