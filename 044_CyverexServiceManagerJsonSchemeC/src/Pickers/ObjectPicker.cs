using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Pickers
{
    /// <summary>
    /// Immutable pair with value equality. Two scopes with the same Name and Path compare equal.
    /// </summary>
    public record Scope(string Name, string Path);

    /// <summary>
    /// A FormField whose constructor always sets IsPicker.
    /// </summary>
    public class ObjectPicker:FormField
    {
        public ObjectPicker()
        {
            // Marks every picker as such, so clients can tell it apart from plain fields.
            IsPicker = true;
        }
        /// <summary>
        /// Init-only like most members, so instances are fixed after creation. Expand and Select
        /// stay settable.
        /// </summary>
        public string? Path { get; init; }
        /// <summary>
        /// It is for connecting to OdataController.
        /// </summary>
        [Required]  
        public string QueryPath { get; init; } = default!;
        /// <summary>
        /// Null means no scope restriction is described.
        /// </summary>
        public Scope? Scope { get; init; }
        /// <summary>
        /// Query options passed through as strings for the picker's request against QueryPath.
        /// </summary>
        public string? Filter { get; init; }
        public string? Expand { get; set; }
        public string? Select { get; set; }
        /// <summary>
        /// This field consists of list of values.
        /// </summary>
        [Required]
        public Column[] Columns { get; init; } = default!;
        /// <summary>
        /// Name of one of Columns.
        /// </summary>
        [Required]
        public string DisplayProperty { get; init; } = default!;
        /// <summary>
        /// if it is true than you can select multiple.
        /// </summary>
        public bool? Multiselect { get; init; }
        /// <summary>
        /// maximum number of choice.
        /// </summary>
        public int? MaxItems { get; init; }
        /// <summary>
        /// Name of the property read from a selected item.
        /// </summary>
        public string? SelectPropertyName { get; init; }
        /// <summary>
        /// This is a title of pop up in ObjectPicker.
        /// </summary>
        [Required]  
        public string PopupTitle { get; init; } = default!;
        /// <summary>
        /// Name of pop up button.
        /// </summary>
        [Required]
        public string PopupCloseButtonName { get; init; } = default!;
        /// <summary>
        /// Default value of Checkbox
        /// </summary>
        public string? DefaultValue { get; init; }
        /// <summary>
        /// Initial sort order as a list of property names.
        /// </summary>
        public string[]? DefaultOrder { get; init; }
    }
}
