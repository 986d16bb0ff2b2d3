/*
 * Drop-down field with its options and the key of the selected option.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public class DropDownFieldAnnotation : FormFieldAnnotation
{
    public string SelectedKey { get; set; }
    public IEnumerable<DropdownOption> Options { get; set; }
}
