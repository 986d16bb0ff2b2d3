/*
 * Drives ntdsutil.exe by passing a sequence of commands as quoted arguments and capturing what it
 * prints. PartialAuthoritativeRestore builds the command sequence for a subtree restore and hands
 * it to Invoke. Invoke starts the process, drains standard output and error through event-fed
 * queues and watches for inactivity. It raises an exception on a nonzero exit code or on "failed"
 * in the error text.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Cyverex.Agent.ForestRecovery.Utils
{    
    /// <summary>
    /// Implementation of <see cref="INtdsUtilService"/> interface using System.Diagnostics.Process strategy.
    /// </summary>
    public class NtdsUtilService : INtdsUtilService
    {
        private ILog _log;

        /// <summary>
        /// Gets or sets timeout for ntdsutil.exe operations.
        /// </summary>
        public int TimeoutSec { get; set; } = 300;

        /// <summary>
        /// Gets or sets path to ntdsutil.exe.
        /// </summary>
        public string ExecutablePath { get; set; } = "C:\\Windows\\System32\\ntdsutil.exe";

        public NtdsUtilService(ILog log)
        {
            this._log = log;
        }

        /// <summary>
        /// Performs partial authoritative restore. Executes ntdsutil.exe.
        /// </summary>
        /// <param name="subtree">Subtree DN to restore authoritatively.</param>
        /// <param name="versionIncrement">Version increment delta.</param>
        /// <returns>Output stream of ntdsutils.exe.</returns>

        public string PartialAuthoritativeRestore(string subtree, long versionIncrement)
        {
            this._log.Info($"Partial Authoritative Restore of subtree '{subtree}'. Version increment {versionIncrement}");
            // The limit comes from the TimeoutSec property, not a parameter. Each string becomes
            // one quoted argument, taken as a command in order. For subtree OU=Sales,DC=corp and
            // increment 100000, the fourth command becomes "restore subtree \"OU=Sales,DC=corp\"
            // verinc 100000".
            return this.Invoke(this.TimeoutSec,
                "popups off",
                "activate instance NTDS",
                "authoritative restore",
                $"restore subtree \"{subtree}\" verinc {versionIncrement}",
                "quit",
                "quit"
                );
        }

        /// <summary>
        /// Invokes the ntdsutil.exe with provided parameters.
        /// </summary>
        /// <param name="timeout">Operation timeout in seconds.</param>
        /// <param name="commands">Command line parameters</param>
        /// <returns>Output stream of ntdsutils.exe.</returns>

        public string Invoke(int timeout, params string[] commands)
        {
            // Quotes inside a command are backslash-escaped before the whole command is wrapped in
            // quotes, which keeps a subtree DN inside a single argument.
            var arglist = string.Join(" ", commands.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));

            _log.Debug($"Invoking '{ExecutablePath}'");
            _log.Debug($"{arglist}");

            var startInfo = new ProcessStartInfo(this.ExecutablePath)
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(this.ExecutablePath),
                Arguments = arglist,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = false
            };

            var process = new Process()
            {
                StartInfo = startInfo
            };

            var stdout = new BlockingCollection<string>();
            var stderr = new BlockingCollection<string>();

            // Refreshed by both output handlers on their own threads and read by the loop below,
            // it records when ntdsutil last produced any line.
            long watchDogTicks = DateTime.UtcNow.Ticks;

            process.OutputDataReceived += (s, e) => {
                Interlocked.Exchange(ref watchDogTicks, DateTime.UtcNow.Ticks);
                // End of stream arrives as null Data; completing the queue is what lets the loop
                // below terminate.
                if (e.Data == null) stdout.CompleteAdding();
                if (!string.IsNullOrEmpty(e.Data))
                {
                    _log?.Debug(e.Data);
                    stdout.Add(e.Data);
                }
            };

            process.ErrorDataReceived += (s, e) => {
                Interlocked.Exchange(ref watchDogTicks, DateTime.UtcNow.Ticks);
                if (e.Data == null) stderr.CompleteAdding();
                if (!string.IsNullOrEmpty(e.Data))
                {
                    _log?.Error(e.Data);
                    stderr.Add(e.Data);
                }
            };

            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            var op = new StringBuilder();
            var ee = new StringBuilder();

            var timeoutTimeSpan = TimeSpan.FromSeconds(timeout);

            // Loops until both queues are completed and emptied, polling each for up to 100 ms per
            // turn. The watchdog is checked only on turns where neither queue yields a line.
            while (!stdout.IsCompleted || !stderr.IsCompleted) {
                string line;
                if (stdout.TryTake(out line, 100))
                {
                    op.AppendLine(line);
                }
                else if (stderr.TryTake(out line, 100))
                {
                    ee.AppendLine(line);
                }
                else
                {
                    long checkpointTicks = Interlocked.CompareExchange(ref watchDogTicks, 0, 0);
                    TimeSpan watchDogTimeSpan = TimeSpan.FromTicks(DateTime.UtcNow.Ticks) - TimeSpan.FromTicks(checkpointTicks);

                    // Only silence longer than the timeout, while the process still runs, is
                    // fatal. With 300 seconds, a restore that logs a line every minute may run
                    // well past 300 seconds in total.
                    if (watchDogTimeSpan > timeoutTimeSpan && !process.HasExited)
                    {
                        throw new TimeoutException($"NtdsUtil is not repsonding within the last {watchDogTimeSpan.Seconds} seconds");
                    }
                }
            }
           
            // Closed pipes do not guarantee exit, so the process gets up to timeout seconds more.
            if (!process.WaitForExit(timeout * 1000))
            {
                throw new TimeoutException("NtdsUtil operation has timed out");
            }

            _log.Debug($"NtdsUtil ExitCode: {process.ExitCode}");

            var eeStr = ee.ToString();
            // The error text becomes the exception message; it may be empty when only the exit
            // code was nonzero.
            if (process.ExitCode != 0 || eeStr.Contains("failed", StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException(eeStr);
            }

            return op.ToString();
        }
    }
}
