/*
 * Text field with value, pattern, tip and a multiline flag.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public class TextFieldAnnotation : FormFieldAnnotation
{
    public string Value { get; set; }
    public string Pattern { get; set; }
    public string Tip { get; set; }
    public bool? IsMultiline { get; set; }
}
