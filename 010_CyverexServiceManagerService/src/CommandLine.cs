using Cyverex.ServiceManager.Service.Contracts;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Service
{
    /// <summary>
    /// Provides access to command-line arguments passed to the Cyverex Service Manager executable.
    /// </summary>
    public class CommandLine : ICommandLine
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandLine"/> class.
        /// </summary>
        /// <param name="args">Command-line arguments to initialize the command line with.</param>
        public CommandLine(string[] args)
        {
            this.Args = args;
        }

        /// <summary>
        /// Gets the name of the service (used when running as a Windows service).
        /// </summary>
        public string ServiceName { get; private set; }

        /// <summary>
        /// Gets the command-line arguments passed to the executable.
        /// </summary>
        public string[] Args { get; private set; }

        /// <summary>
        /// Updates the command-line arguments and service name.
        /// </summary>
        /// <param name="args">New command-line arguments to use.</param>
        /// <param name="serviceName">Name of the service if running as a Windows service.</param>
        public void Update(string[] args, string serviceName)
        {
            this.Args = args;
            this.ServiceName = serviceName;
        }

        /// <summary>
        /// Determines if a specific named argument was passed on the command line.
        /// </summary>
        /// <param name="arg">Name of the argument to check (case-insensitive).</param>
        /// <returns><c>true</c> if the argument is specified; otherwise, <c>false</c>.</returns>
        public bool IsSpecified(string arg)
        {
            // Null or empty arguments and an empty name always give false.
            if (Args == null || !Args.Any() || string.IsNullOrEmpty(arg))
            {
                return false;
            }

            // An exact match is tried first, ignoring case, so "--Maintenance" and "--maintenance"
            // are both found.
            if (Args.Any(item => item != null && item.Equals(arg, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // A name without the prefix is retried as "--name", so IsSpecified("Maintenance")
            // finds "--Maintenance".
            if (!arg.StartsWith("--"))
            {
                arg = "--" + arg;
                return Args.Any(item => item != null && item.Equals(arg, StringComparison.OrdinalIgnoreCase));
            }

            return false;
        }

        /// <summary>
        /// Gets the value associated with a named command-line argument.
        /// </summary>
        /// <param name="arg">Name of the argument to retrieve the value for.</param>
        /// <returns>The value associated with the argument, or <c>null</c> if not found.</returns>
        public string GetValue(string arg)
        {
            if (Args == null || !Args.Any() || string.IsNullOrEmpty(arg))
            {
                return null;
            }

            // The plain name is tried first, then the "--" prefixed form, both ignoring case.
            var i = Array.FindIndex(Args, a => arg.Equals(a, StringComparison.OrdinalIgnoreCase));
            if (i == -1)
            {
                arg = "--" + arg;
                i = Array.FindIndex(Args, a => arg.Equals(a, StringComparison.OrdinalIgnoreCase));
            }

            // The value is the following argument; a flag in last position has no value and yields
            // null.
            if (i != -1 && Args.Length > i + 1)
            {
                return Args[i + 1];
            }

            return null;
        }
    }
}
