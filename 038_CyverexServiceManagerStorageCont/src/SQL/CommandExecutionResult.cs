using System;

namespace Cyverex.ServiceManager.Storage.Contracts.SQL
{
    /// <summary>
    /// Describes an execution DML command execution result.
    /// </summary>
    /// <seealso cref="object"/>
    public class CommandExecutionResult
    {
        /// <summary>
        /// Gets or sets the command executed.
        /// </summary>
        /// <value>The command.</value>
        public string Command { get; set; }

        /// <summary>
        /// Gets or sets the attempts.
        /// </summary>
        /// <value>The attempts.</value>
        public int Attempts { get; set; }

        /// <summary>
        /// Gets the execution time.
        /// </summary>
        /// <value>The execution time.</value>
        public TimeSpan ExecutionTime => CompletionTime - StartTime;

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the completion time.
        /// </summary>
        /// <value>The completion time.</value>
        public DateTime CompletionTime { get; set; }

        /// <summary>
        /// Gets or sets the affected rows.
        /// </summary>
        /// <value>The affected rows.</value>
        public int AffectedRows { get; set; }

        /// <summary>
        /// Gets a value indicating whether the command execution failed.
        /// </summary>
        /// <value><c>true</c> if failed; otherwise, <c>false</c>.</value>
        public bool Failed => Failure != null;

        /// <summary>
        /// Gets or sets the failure.
        /// </summary>
        /// <value>The failure.</value>
        public Exception Failure { get; set; }
    }
}
