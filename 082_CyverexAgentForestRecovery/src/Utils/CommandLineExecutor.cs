/*
 * Runs an external executable with quoted arguments and collects its standard output and error
 * line by line, through two queues fed by the process's asynchronous read events. The calling
 * thread drains both queues until each stream reports its end. A shared timestamp, refreshed by
 * every event, acts as an inactivity watchdog. Once the streams close, the method waits for exit
 * and raises an exception on a nonzero exit code or on any "failed" text in standard error;
 * otherwise it returns the collected output.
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
    /// Implementation of <see cref="ICommandLineExecutor"/> interface using System.Diagnostics.Process strategy.
    /// </summary>
    public class CommandLineExecutor : ICommandLineExecutor
    {
        private ILog _log;

        public CommandLineExecutor(ILog log)
        {
            this._log = log;
        }

        /// <summary>
        /// Runs the executable with a provided parameters.
        /// </summary>
        /// <param name="executablePath">A path to untilty executable.</param>
        /// <param name="timeoutSeconds">An operation timeout in seconds.</param>
        /// <param name="args">Executable command line parameters.</param>
        /// <returns>Standard output stream.</returns>
        /// <exception cref="ApplicationException">Raised when eror code is returned by executable.</exception>
        /// <exception cref="TimeoutException">Raised when operation's timeout exceeded.</exception>

        public string Run(string executablePath, int timeoutSeconds = 300, params string[] args)
        {
            // Each argument is wrapped in double quotes with inner quotes backslash-escaped, so a
            // b"c becomes "a b\"c". A null args array or a null element throws here.
            var arglist = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));

            _log.Debug($"Invoking '{executablePath}'");
            _log.Debug($"{arglist}");

            var startInfo = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(executablePath),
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

            // Captured by both handlers and by the loop, it holds the tick time of the latest
            // output or error event. It is written and read through Interlocked because the
            // handlers run on other threads.
            long watchDogTicks = DateTime.UtcNow.Ticks;

            process.OutputDataReceived += (s, e) => {
                Interlocked.Exchange(ref watchDogTicks, DateTime.UtcNow.Ticks);
                // A null Data marks the end of the stream; completing the queue lets the drain
                // loop finish once the queue is empty. Empty lines are never queued.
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
            // Asynchronous reads can begin only after Start. Both streams are read concurrently,
            // so neither redirected pipe is left unread.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            var exeName = Path.GetFileNameWithoutExtension(executablePath);

            var op = new StringBuilder();
            var ee = new StringBuilder();

            var timeoutTimeSpan = TimeSpan.FromSeconds(timeoutSeconds);

            // IsCompleted becomes true only when a queue is both marked complete and empty, so
            // every queued line is appended before the loop ends.
            while (!stdout.IsCompleted || !stderr.IsCompleted) {
                string line;
                if(stdout.TryTake(out line, 100))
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
                    
                    // The timeout measures silence, not total run time. With 300 seconds, a tool
                    // that prints a line every minute never trips it; one that stays silent for
                    // over 300 seconds while still running does.
                    if(watchDogTimeSpan > timeoutTimeSpan && !process.HasExited)
                    {
                        throw new TimeoutException($"{exeName} is not repsonding within the last {watchDogTimeSpan.Seconds} seconds");
                    }
                }
            }

            // Streams can close before the process exits, so a second wait of up to timeoutSeconds
            // follows.
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                throw new TimeoutException($"{exeName} operation has timed out");
            }

            _log.Debug($"{exeName} ExitCode: {process.ExitCode}");

            var eeStr = ee.ToString();
            if (process.ExitCode != 0 || eeStr.Contains("failed", StringComparison.OrdinalIgnoreCase)) 
            {
                throw new ApplicationException(eeStr);
            }

            return op.ToString();
        }
    }
}
