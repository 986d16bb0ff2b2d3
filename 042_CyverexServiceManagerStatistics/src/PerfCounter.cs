/*
 * Measures one operation. It records the counter's classification, target, name, path and request
 * type, starts a timer when built, and takes processed item and byte counts while the operation
 * runs. Disposing it stops the timer, stores the elapsed time in Data and hands the counter to
 * PerfCounterService.Complete. Only the first Dispose does this.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Statistics.Models;
using log4net;
using ITimer = Cyverex.ServiceManager.Common.Contracts.ITimer;

namespace Cyverex.ServiceManager.Statistics
{
    public class PerfCounter : IPerfCounter, IDisposable
    {
        private readonly ILog log;
        private readonly PerfCounterService counterService;
        private ITimer timer;

        public PerfCounterData Data { get; }

        public PerfCounter(Schema.Contracts.Models.Statistics.performanceCounterClassification type,
            counterTargetSystemType targetType, string counterName, string path,
            Schema.Contracts.Models.Statistics.requestType operationType,
            PerfCounterService counterService, Service.Contracts.IExecutionContext context,
            int procesedItems, ILog log)
        {
            // ContextName becomes an empty string when there is no execution context.
            Data = new PerfCounterData
            {
                Name = counterName,
                Path = path,
                CounterType = type,
                OperationType = operationType,
                TargetType = targetType,
                ContextName = context?.Name ?? string.Empty,
                ItemsProcessed = procesedItems
            };

            // Without a context, ProducerType keeps its default. External wins over job when both
            // flags are set.
            if (context != null)
            {
                if (context.IsExternal)
                    Data.ProducerType = counterProducerType.client;
                else if (context.IsJob)
                    Data.ProducerType = counterProducerType.job;
                else
                    Data.ProducerType = counterProducerType.service;
            }

            this.counterService = counterService;
            this.log = log;
            timer = TimeWatcher.Create().Start();
        }

        public void AddProcessedItems(long count)
        {
            // Interlocked lets several threads add counts to the same counter; each count is added
            // to the running total.
            Interlocked.Add(ref Data.ItemsProcessed, count);
        }

        public void AddProcessedBytes(long count)
        {
            Interlocked.Add(ref Data.BytesProcessed, count);
        }

        public TimeSpan TimeElapsed
        {
            // Live elapsed time while the timer runs; after Dispose clears the timer, the value
            // frozen in Data.
            get => timer != null ? timer.Elapsed : Data.Elapsed;
            private set => Data.Elapsed = value;
        }

        public void Dispose()
        {
            var localTimer = timer;
            if (localTimer != null)
            {
                // Clearing the timer first makes any later Dispose skip this block, so Complete is
                // called at most once.
                timer = null;
                // Stored before Complete runs, so the service sees the final duration.
                TimeElapsed = localTimer.Elapsed;
                // An exception from disposing the timer or from Complete is caught and dropped, so
                // Dispose does not throw.
                try
                {
                    localTimer?.Dispose();
                    counterService.Complete(this);
                }
                catch
                {
                }
            }
        }
    }
}
