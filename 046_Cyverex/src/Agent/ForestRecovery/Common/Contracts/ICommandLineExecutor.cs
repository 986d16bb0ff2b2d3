namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Invoke a command line application.
    /// </summary>
    public interface ICommandLineExecutor
    {
        /// <summary>
        /// Invokes a command line application.
        /// This method is invokes a comand line application
        /// using the process API, it is able to wait for process
        /// completion and captures output messages.
        /// </summary>
        /// <param name="executablePath">
        /// The local path to the executable to run.
        /// </param>
        /// <param name="timeoutSeconds">
        /// Operation timeout, in seconds.
        /// If negative, then waits until process exit, or if zero,
        /// then process execution runs synchronously and asynchronously
        /// </param>
        /// <param name="args">
        /// Command line arguments to pass to application.
        /// </param>
        /// <returns>
        /// Output messages, if any; otherwise null.
        /// </returns>
        string Run(string executablePath, int timeoutSeconds = 300, params string[] args);
    }
}
