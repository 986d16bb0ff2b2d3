/*
 * Add-Property pipeline cmdlet that sets a named note property on each incoming object and then
 * writes the object on. A script-block value is run once per object with $_ bound to that object,
 * so each object can get its own value; any other value is shared as given.
 */
using System.Linq;
using System.Management.Automation;
using MoreLinq;

namespace Cyverex.ServiceManager.Scripting.Commands;

[Cmdlet(VerbsCommon.Add, "Property")]
public class AddPropertyCmdlet : PSCmdlet
{
    [Parameter(Mandatory = true, ValueFromPipeline = true)]
    public PSObject[] Input { get; set; }

    [Parameter(Mandatory = true, Position = 0)]
    public string Name { get; set; }

    [Parameter(Mandatory = true, Position = 1)]
    public object Value { get; set; }

    protected override void ProcessRecord()
    {
        Input.ForEach(x =>
            {
                // Only the first output of the script block is kept, and a block with no output
                // gives null.
                var value = Value is ScriptBlock ? InvokeCommand.InvokeScript($"param ($prm) & {{ $_ = $prm; {Value} }}", x).FirstOrDefault() : Value;
                // An existing member with this name is overwritten, so the property is never added
                // twice.
                var member = x.Members[Name];
                if (member == null)
                {
                    x.Members.Add(new PSNoteProperty(Name, value));
                }
                else
                {
                    member.Value = value;
                }

                WriteObject(x);
            }
        );
    }
}
