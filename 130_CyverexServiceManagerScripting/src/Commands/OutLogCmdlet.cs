/*
 * Writes pipeline objects, or just a message, to the host's log4net logger at a chosen level, and
 * with -Report also reports them to the current execution context's messages. BeginProcessing
 * resolves the logger from the host's service provider and builds the log prefix once.
 * ProcessRecord then takes each input in turn: it formats the object, logs it through Log, reports
 * it through CreateMessage using the messages object from GetMessager, and can pass the original
 * object on. BeginProcessing must run first, because Log and the report-failure path use the
 * logger it sets.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System;
using System.Linq;
using System.Management.Automation;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using static Cyverex.ServiceManager.Common.Contracts.StringExtension;

[Cmdlet(VerbsData.Out, "Log")]
public class OutLogCmdlet : PSCmdlet
{
    private ILog _logger;
    private string _prefix;

    [Parameter(Mandatory = true, ValueFromPipeline = true)]
    public PSObject[] Input { get; set; }

    [Parameter(Mandatory = false, Position = 0)]
    public string Message { get; set; }

    [Parameter(Mandatory = false)]
    public LogLevel Level { get; set; }

    [Parameter(Mandatory = false)]
    public SwitchParameter AsString { get; set; }

    [Parameter(Mandatory = false)]
    public SwitchParameter Report { get; set; }

    [Parameter(Mandatory = false)]
    public SwitchParameter PassThru { get; set; }

    protected override void BeginProcessing()
    {
        var provider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;
        _logger = provider?.GetRequiredService<ILog>();
        // The prefix stays the same for the whole pipeline. For example, Message "Sync" gives "PS
        // Script: Sync: ", and with no Message the prefix is just "PS Script: ".
        _prefix = "PS Script: ";
        if (!string.IsNullOrEmpty(this.Message))
            _prefix += this.Message + ": ";

        base.BeginProcessing();
    }

    protected override void ProcessRecord()
    {
        // This is resolved for each record and is null unless -Report is set. When it is null,
        // CreateMessage returns without reporting anything.
        var messager = this.GetMessager();
        if (this.Input?.Any() == true)
        {
            foreach (var obj in this.Input)
            {
                // AsString is passed on to Format. The formatted text is what gets logged and
                // reported, while PassThru emits the unformatted original object.
                var formattedObj = obj.Format(this.AsString.IsPresent);

                this.Log(formattedObj);

                this.CreateMessage(messager, formattedObj, obj);

                if (this.PassThru.IsPresent)
                    this.WriteObject(obj);
            }
        }
        else if (!string.IsNullOrEmpty(this.Message))
        {
            this.Log();

            this.CreateMessage(messager);
        }
    }

    private void Log(string outString = null)
    {
        var msg = string.Concat(this._prefix, outString ?? string.Empty);
        // Level values outside the four handled cases log nothing. Warning and Error add the
        // script position of the call on a new line.
        switch (this.Level)
        {
            case LogLevel.Debug:
                this._logger.Debug(msg);
                break;
            case LogLevel.Info:
                this._logger.Info(msg);
                break;
            case LogLevel.Warning:
                this._logger.Warn(msg + "\n" + this.MyInvocation?.PositionMessage);
                break;
            case LogLevel.Error:
                this._logger.Error(msg + "\n" + this.MyInvocation?.PositionMessage);
                break;
            default:
                break;
        }
    }

    private void CreateMessage(IActionMessages messager, string formattedObj = null, PSObject inputObj = null)
    {
        // Nothing is reported when there is no messages object, or when both the message and the
        // formatted text are empty.
        if (messager == null || (this.Message.IsEmpty() && formattedObj.IsEmpty()))
            return;

        GraphObject target = null;
        // Only graph-backed inputs that have an object path or an original path become the message
        // target. All other inputs are folded into the message text instead.
        if (inputObj?.BaseObject is GraphObject || inputObj?.BaseObject is PSGraphObject)
        {
            var graph = ShellObject.FromObject(inputObj).ToGraph();
            if (graph is not null && ((graph is not null && graph.GetObjectPath() is not null) || (graph is not null && graph.GetOriginalPath() is not null)))
                target = graph;
        }

        string messageText = null;
        // Without a target, the text joins the message and the object: Message "Step" with
        // formatted "42" gives "Step : 42". With a target, Message alone is used when it is set.
        if (target is null)
            messageText = this.Message is null ? formattedObj : this.Message + " : " + formattedObj;
        else
            messageText = this.Message ?? formattedObj;

        // Maps the log level to a report severity, and falls back to debug for any other value.
        var messageSeverity = Level switch
        {
            LogLevel.Debug => severity.debug,
            LogLevel.Info => severity.informational,
            LogLevel.Warning => severity.warning,
            LogLevel.Error => severity.error,
            _ => severity.debug,
        };

        // Reporting runs synchronously. A failure is only logged as a warning, so the pipeline
        // keeps going.
        try
        {
            AsyncHelper.Run(() => messager.ReportAsync(messageText, messageSeverity, target: target));
        }
        catch (Exception ex)
        {
            this._logger.Warn("Failed to report message", ex);
        }
    }

    private IActionMessages GetMessager()
    {
        if (!Report.IsPresent)
            return null;

        var provider = (Host.PrivateData.BaseObject as HostPrivateData)?.ServiceProvider;

        return provider?.GetService<IExecutionContextService>()?.Get()?.Messages;
    }
}
