/*
 * Emits an object whose executionResult is the chosen result and whose ruleExecutionAborted is the
 * Stop switch.
 */
namespace Cyverex.ServiceManager.Scripting.Commands;

using System.Management.Automation;

[Cmdlet(VerbsCommon.Set, "ActionResult")]
public class SetActionResultCmdlet : PSCmdlet
{
    [Parameter(Mandatory = true, Position = 0)]
    [ValidateSet("Success", "Warning", "Failure", "Cancelled", "Skipped")]
    public string Result { get; set; }

    [Parameter(Mandatory = false, Position = 1)]
    public SwitchParameter Stop { get; set; }

    protected override void ProcessRecord()
    {
        var obj = new PSObject();
        obj.Members.Add(new PSNoteProperty("executionResult", this.Result));
        // The switch value itself is stored here, not a plain bool.
        obj.Members.Add(new PSNoteProperty("ruleExecutionAborted", this.Stop));
        this.WriteObject(obj);
    }
}
