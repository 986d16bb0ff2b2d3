/*
 * Buffers batches of alerting rule executions and hands them in merged form to a callback on a
 * background worker. QueueAsync only enqueues and may signal the worker. StartAsync stores the
 * callback and limits, then launches the worker loop. The loop wakes on the signal or on timeout,
 * drains the whole queue, merges entries by rule and test mode, and runs the callback for each
 * merged entry. StartAsync must run before items can be processed, and StopAsync ends the loop.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Alerting
{
    public class AlertingQueue : IAlertingQueue
    {
        private readonly ILog logger;

        private readonly ILoggerContext loggerContext;

        private readonly IExecutionContextService contextService;

        /// <summary>
        /// Callback given to StartAsync; it receives each merged RuleExecutionParams.
        /// </summary>
        private Func<RuleExecutionParams, Task> peekTask;

        private TimeSpan maxTimeout;

        private int maxSize;

        private int maxParallelProcessingCount;

        /// <summary>
        /// Filled by QueueAsync callers and emptied only by the worker loop.
        /// </summary>
        private readonly ConcurrentQueue<AlertQueueItem> queue = new ConcurrentQueue<AlertQueueItem>();

        private readonly CancellationTokenSource stopSource = new CancellationTokenSource();
        /// <summary>
        /// Wakes the worker early once the queue grows past maxSize; otherwise the worker wakes
        /// when maxTimeout elapses.
        /// </summary>
        private readonly AutoResetEvent queueEvent = new AutoResetEvent(false);

        public AlertingQueue(ILog logger,
                             IExecutionContextService contextService,
                             ILoggerContext loggerContext)
        {
            this.logger = logger;
            this.contextService = contextService;
            this.loggerContext = loggerContext;
        }

        /// <summary>
        /// Returns at once; the rules are processed later by the worker.
        /// </summary>
        public Task QueueAsync(IEnumerable<RuleExecutionParams> rules)
        {
            queue.Enqueue(new AlertQueueItem
            {
                ExecutionParams = rules
            });

            // Smaller backlogs wait for the worker's timeout, so items are handled in batches. For
            // example, with maxSize 10, the eleventh pending batch wakes the worker immediately.
            if (queue.Count > maxSize)
            {
                queueEvent.Set();
            }

            return Task.CompletedTask;
        }

        public Task StartAsync(Func<RuleExecutionParams, Task> peekTask,
                               int maxSize,
                               int maxParallelProcessingCount,
                               TimeSpan timeout)
        {
            this.peekTask = peekTask;
            this.maxSize = maxSize;
            this.maxTimeout = timeout;
            this.maxParallelProcessingCount = maxParallelProcessingCount;

            // The worker task is not awaited, so its failures only reach the logger.
            _ = Task.Run(QueueTaskAsync);

            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            // The worker sees this flag only after it wakes and finds items in the queue.
            stopSource.Cancel();
            queueEvent.Dispose();

            return Task.CompletedTask;
        }

        private async Task QueueTaskAsync()
        {
            try
            {
                // Sets an execution context for the worker's lifetime; it is disposed when the
                // loop returns or fails.
                using var _context = this.contextService.Set("AlertQueue", "144100D6-FC36-4DFF-A549-8FB641771441", false, default);
                this.loggerContext.SetName("AlertQueue");

                while (true)
                {
                    // The return value is ignored, so a signal and a timeout lead to the same
                    // drain step.
                    queueEvent.WaitOne(maxTimeout);

                    if (!queue.Any())
                    {
                        continue;
                    }

                    if (stopSource.IsCancellationRequested)
                    {
                        return;
                    }

                    var foundItems = new List<AlertQueueItem>();

                    // Takes everything queued so far, including batches added during the drain,
                    // and skips null items.
                    while (queue.TryDequeue(out var item))
                    {
                        if (item != null)
                        {
                            foundItems.Add(item);
                        }
                    }

                    if (foundItems.Any())
                    {
                        if (this.logger.IsDebugEnabled)
                        {
                            this.logger.Debug($"Dequeued alerting targets. Count: {foundItems.Count()}");
                        }

                        // merge all "target lists" grouped by "rule+mode"
                        var merged = foundItems.SelectMany(a => a.ExecutionParams)
                                               .GroupBy(a => a.RuleId + a.TestMode.ToString())
                                               .Select(a => new RuleExecutionParams
                                               {
                                                   Rule = a.First().Rule,
                                                   TestMode = a.First().TestMode,
                                                   Targets = a.SelectMany(c => c.Targets).DistinctBy(m => m.Id).ToArray()
                                               });

                        // Rules sharing RuleId and TestMode become one entry whose targets are
                        // unique by Id. For example, targets {1,2} and {2,3} for the same rule
                        // give {1,2,3}, and the Rule object comes from the first batch.
                        await merged.PartitionAsync(maxParallelProcessingCount, async execParams =>
                        {
                            try
                            {
                                await peekTask(execParams);
                            }
                            catch (Exception ex)
                            {
                                this.logger.Error("Alerting rule execution has failed.", ex);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop for good; nothing restarts the worker.
                this.logger.Error("QueueTaskAsync has failed.", ex);
            }
        }

        /// <summary>
        /// One QueueAsync call's rules, kept as given until the merge step.
        /// </summary>
        internal class AlertQueueItem
        {
            internal IEnumerable<RuleExecutionParams> ExecutionParams { get; set; }
        }
    }
}
