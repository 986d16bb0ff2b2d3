using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{

    /// <summary>
    /// Common annotations for Field and Column 
    /// </summary>
    /// <param name="Name">As in the scheme</param>
    /// <param name="DisplayName">The substituted title</param>
    /// <param name="Readonly">Read only</param>
    /// <param name="Required">Required field</param>
    /// <param name="HideWhenEmpty">Hide this field when the object is first created</param>
    /// <param name="Pattern">Value rules</param>
    /// <param name="Tooltip">Annotation for the user interface</param>
    /// <param name="PlaceHolder">Tip in the input text field</param>
    /// <param name="IsPassword">Using a batch input field for password entry</param>
    /// <param name="PossibleValues">Fix String/Integer values  for the property</param>
    /// <param name="DefaultValue">Replacement on object create</param>
    /// <param name="Picker">A request that can be assigned to this value from the pipe dialog</param>
    public record CommonProperties(
        string Name,
        string DisplayName,
        bool? Readonly,
        bool? Required,
        bool? HideWhenEmpty,
        string Pattern,
        string Tooltip,
        string PlaceHolder,
        bool? IsPassword,
        PossibleValues PossibleValues,
        string DefaultValue = null,
        QueryPickerAnnotation Picker = null);

}
