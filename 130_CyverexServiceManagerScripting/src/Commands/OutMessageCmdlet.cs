/*
 * Reports a single message with a chosen severity, and optionally a target object, in one of two
 * ways: into the current execution context's messages, or through the general message logger.
 * BeginProcessing resolves the logger, the message logger and the execution context from the
 * host's service provider. ProcessRecord picks one of the two paths and runs it synchronously.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System;
using System.Management.Automation;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.DependencyInjection;

[Cmdlet(VerbsData.Out, "Message")]
public class OutMessageCmdlet : PSCmdlet
{
    private ILog logger;
    private IMessageLogger messageLogger;
    private IExecutionContext executionContext = null;

    [Parameter(Mandatory = true, Position = 0)]
    public string Message { get; set; }

    [Parameter(Mandatory = false)]
    public Schema.Contracts.severity Severity { get; set; } = Schema.Contracts.severity.informational;

    [Parameter(Mandatory = false)]
    public object Target { get; set; }

    [Parameter(Mandatory = false)]
    public SwitchParameter UseContext { get; set; } = new SwitchParameter(false);

    protected override void BeginProcessing()
    {
        var provider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;

        this.logger = provider?.GetRequiredService<ILog>();
        this.messageLogger = provider?.GetRequiredService<IMessageLogger>();

        var ex = provider?.GetRequiredService<IExecutionContextService>();
        this.executionContext = ex?.Get();

        base.BeginProcessing();
    }

    protected override void ProcessRecord()
    {
        GraphObject target = null;
        var psTarget = this.Target as PSObject;
        // Target is converted to a graph object only when it arrives as a PSObject. Any other
        // value leaves the message without a target.
        if (psTarget is not null)
            target = ShellObject.FromObject(psTarget).ToGraph();

        Func<System.Threading.Tasks.Task<Schema.Contracts.Models.Jobs.executionMessage>> task = null;
        // The context path is used only when -UseContext is set and a messages object is
        // available. Otherwise the message-logger call below is taken.
        if (UseContext.IsPresent)
        {
            if (this.executionContext?.Messages != null)
            {
                task = () => this.executionContext?.Messages.CreateMessageAsync(this.Message, Severity, target: target);
            }
        }

        task ??= () => this.messageLogger.LogMessageAsync(null, null, null, target: target, severity: Severity, parameters: null, errors: null, message: Message);

        // Failures are logged as warnings and not rethrown, so a failed message does not stop the
        // script.
        try
        {
            AsyncHelper.Run(task);
        }
        catch (Exception ex)
        {
            this.logger.Warn("PS: failed to log message", ex);
        }
    }
}
