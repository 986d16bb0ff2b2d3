namespace Cyverex.ServiceManager.Scripting.Commands.Base;

using System;
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A cmdlet whose steps are async. Each step runs on the pipeline thread, with its continuations
/// pumped back onto that thread, so WriteObject and the other Write calls stay legal after an await.
/// StopProcessing cancels the token handed to the steps.
/// </summary>
public abstract class AsyncCmdlet : PSCmdlet
{
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

    protected virtual Task BeginProcessingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task ProcessRecordAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task EndProcessingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected override void BeginProcessing() => Run(() => BeginProcessingAsync(_cancel.Token));

    protected override void ProcessRecord() => Run(() => ProcessRecordAsync(_cancel.Token));

    protected override void EndProcessing() => Run(() => EndProcessingAsync(_cancel.Token));

    protected override void StopProcessing() => _cancel.Cancel();

    private static void Run(Func<Task> step)
    {
        var previous = SynchronizationContext.Current;
        using var context = new PumpContext();
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var task = step();
            task.ContinueWith(_ => context.Complete(), TaskScheduler.Default);
            context.RunUntilComplete();
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private sealed class PumpContext : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new();

        public override void Post(SendOrPostCallback d, object state) => _queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state) => throw new NotSupportedException();

        public void Complete() => _queue.CompleteAdding();

        public void RunUntilComplete()
        {
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }

        public void Dispose() => _queue.Dispose();
    }
}
