/*
 * Adapts a workflow context to the communication channel so synchronous workflow code can check
 * for cancellation and report messages. Each call blocks on the channel's async method through
 * AsyncHelper.Run. Progress reports are folded into one line of text and skipped when it matches
 * the previous one, which is kept per instance.
 */
using System;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using AsyncHelper = Cyverex.Agent.ForestRecovery.Common.Contracts.AsyncHelper;

namespace Cyverex.Agent.ForestRecovery
{
    public class OperationContext : IOperationContext
    {
        readonly ICommunicationChannel channel;
        readonly IWorkflowContext workflowContext;
        /// <summary>
        /// Last progress text sent, so ReportProgress can drop consecutive repeats.
        /// </summary>
        private string prevMessage = null;

        public OperationContext(ICommunicationChannel channel, IWorkflowContext workflowContext)
        {
            this.channel = channel;
            this.workflowContext = workflowContext;
        }

        public string Id => workflowContext.Id;

        public bool IsCancelled()
        {
            // The channel is queried on every call, so no cancellation state is cached here; both
            // Cancelling and Cancelled count as cancelled.
            var state = AsyncHelper.Run(() => channel.GetCommandStateAsync(this.workflowContext));
            if (state == OperationState.Cancelling || state == OperationState.Cancelled)
                return true;
            return false;
        }

        public void Report(string message, Severity severity)
        {
            Console.WriteLine(message);
            AsyncHelper.Run(() => channel.ReportMessageAsync(this.workflowContext, message, severity));
        }
        
        public void ReportProgress(string activity, string status, int percentComplete, string currentOperation)
        {
            // Example: activity "Copy", status "50%" and percentComplete 50 give pr "50%", the
            // status is cleared as a duplicate, and the message is "Copy (50%)". With -1 and
            // status "Busy" it is "Busy | Copy".
            var pr = percentComplete != -1 ? $"{percentComplete}%" : "";
            if (status == pr)
                status = "";
            var message = string.IsNullOrWhiteSpace(status) ? activity : status + " | " + activity;
            if (!string.IsNullOrEmpty(pr))
                message += " (" + pr + ")";

            if (message == prevMessage)
                return;

            prevMessage = message;
            AsyncHelper.Run(() => channel.ReportMessageAsync(this.workflowContext, message, Severity.Informational));
        }

        public void ThrowIfCancelled()
        {
            if (IsCancelled())
                throw new OperationCanceledException();
        }
    }
}
