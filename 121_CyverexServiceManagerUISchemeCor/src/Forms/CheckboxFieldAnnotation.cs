/*
 * Checkbox field with its value and on and off texts.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public class CheckboxFieldAnnotation : FormFieldAnnotation
{
    public bool Value { get; set; }
    public string OnText { get; set; }
    public string OffText { get; set; }
}
