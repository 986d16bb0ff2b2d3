using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents an annotation for a complex type which declares the structure for
    /// invocation structures defined by an (<c>object identifier</c>, <c>parameter name</c>, <c>parameter value</c>) tuple.
    /// </summary>
    public class OperationParamAnnotation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OperationParamAnnotation"/> class.
        /// </summary>
        /// <param name="complexRecord">The complex record.</param>
        public OperationParamAnnotation(GraphObject complexRecord)
        {
            // Each member is read from the record by its exact key name, so renaming a key in the
            // source data stops that member from being filled.
            Name = complexRecord.Get<string>("Name");
            DisplayName = complexRecord.Get<string>("DisplayName");
            DefaultValue = complexRecord.Get<string>("DefaultValue");
            Tooltip = complexRecord.Get<string>("Tooltip");
            Placeholder = complexRecord.Get<string>("Placeholder");
            Pattern = complexRecord.Get<string>("Pattern");
            // Multiline, Confidential and ReadOnly are read as bool, not bool?, so the record
            // cannot express "unset" for these three flags.
            Multiline = complexRecord.Get<bool>("Multiline");
            // DependsOn entries may be plain names or "name:value" pairs; ValuedDependsOn below
            // splits them.
            DependsOn = complexRecord.Get<string[]>("DependsOn");
            Confidential = complexRecord.Get<bool>("Confidential");
            Picker = complexRecord.Get<QueryPickerAnnotation>("Picker");
            ReadOnly = complexRecord.Get<bool>("ReadOnly");
            Note = complexRecord.Get<string>("Note");
            Value = complexRecord.Get<string>("Value");
            // PossibleValues has only a getter, so this constructor is the only place it can be
            // set.
            var pValues = complexRecord.Get<IEnumerable<GraphObject>>("PossibleValues");
            // When the record has no PossibleValues entry, the property stays null rather than
            // becoming an empty collection. Callers must check for null.
            if (pValues is not null)
            {
                PossibleValues = new(pValues);
            }
        }


        /// <summary>
        /// Gets or sets the name of the parameter.
        /// </summary>
        /// <value>
        /// The name of the parameter.
        /// </value>
        public string Name { get; set; }


        /// <summary>
        /// Gets or sets the display name of the parameter.
        /// </summary>
        /// <value>
        /// The display name of the parameter.
        /// </value>
        public string DisplayName { get; set; }


        /// <summary>
        /// Gets or sets the default value for the parameter.
        /// </summary>
        /// <value>
        /// The default value for the parameter.
        /// </value>
        public string? DefaultValue { get; set; }


        /// <summary>
        /// Gets or sets the list of acceptable values for the parameter.
        /// </summary>
        /// <value>
        /// The list of acceptable values for the parameter.
        /// </value>
        public PossibleValues? PossibleValues { get; }


        /// <summary>
        /// Gets or sets the tooltips to display when the operator points the cursor over the parameter value field.
        /// </summary>
        /// <value>
        /// The tooltips to display when the operator points the cursor over the parameter value field.
        /// </value>
        public string? Tooltip { get; set; }


        /// <summary>
        /// Gets or sets the text to display in the pre-filled field before the operator
        /// enters a value for the parameter.
        /// </summary>
        /// <value>
        /// The text to display in the pre-filled field before the operator enters a value for the parameter.
        /// </value>
        public string? Placeholder { get; set; }


        /// <summary>
        /// Gets or sets the regular expression that the parameter value must conform to.
        /// </summary>
        /// <value>
        /// The regular expression that the parameter value must conform to.
        /// </value>
        public string? Pattern { get; set; }


        /// <summary>
        /// Gets or sets a value indicating whether the parameter value can span multiple lines.
        /// </summary>
        /// <value>
        /// Multiline indicator.
        /// </value>
        public bool Multiline { get; set; }


        /// <summary>
        /// Gets a value indicating to display the value of the parameter as the display name instead.
        /// </summary>
        /// <value>
        /// The value indicating to display the value of the parameter as the display name instead.
        /// </value>
        public bool ReadOnly { get; set; }


        /// <summary>
        /// Gets or sets the note to display underneath the parameter value.
        /// </summary>
        /// <value>
        /// The note to display underneath the parameter value.
        /// </value>
        public string? Note { get; set; }


        /// <summary>
        /// Gets or sets the value of the parameter.
        /// </summary>
        /// <value>
        /// The value of the parameter.
        /// </value>
        public string? Value { get; set; }


        /// <summary>
        /// Gets or sets the name of the other parameters the value of the current parameter depends on.
        /// </summary>
        /// <value>
        /// The name of the other parameters the value of the current parameter depends on.
        /// </value>
        public string[]? DependsOn { get; set; }


        /// <summary>
        /// Gets the enhanced version of the dependencies with the expected values.
        /// </summary>
        /// <value>
        /// The enhanced version of the dependencies with the expected values.
        /// </value>
        public KeyValuePair<string, string?>[] ValuedDependsOn
        {
            get
            {
                // A null or empty DependsOn both yield an empty array, so callers never get null
                // from this property.
                if (DependsOn is null || !DependsOn.Any())
                    return Array.Empty<KeyValuePair<string, string?>>();

                // This is recomputed on every read and returns a new array each time. Changes to
                // DependsOn show up on the next read.
                return DependsOn.Select(d =>
                {
                    // Example: "mode:advanced" yields ("mode", "advanced"), and "mode" yields
                    // ("mode", null).
                    var enhanced = d.Split(':');
                    // Any entry without exactly one colon is kept whole as the key with a null
                    // value. For example, "a:b:c" yields ("a:b:c", null), not a split on the first
                    // colon.
                    if (enhanced.Length != 2)
                        return new KeyValuePair<string, string?>(d, null);

                    // Neither part is trimmed, so "mode: advanced" yields the value " advanced"
                    // with a leading space.
                    return new KeyValuePair<string, string?>(enhanced[0], enhanced[1]);
                }).ToArray();
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the parameter value must be kept confidential.
        /// </summary>
        /// <value>
        /// The parameter value confidentiality status indicator.
        /// </value>
        public bool Confidential { get; set; }


        /// <summary>
        /// Gets or sets the display behavior for parameters storing commonly known values.
        /// If this field is set, then the other display properties are to be ignored.
        /// </summary>
        /// <value>
        /// The display behavior for parameters storing commonly known values.
        /// </value>
        public QueryPickerAnnotation? Picker { get; init; }
    }


    /// <summary>
    /// Represents the information regarding a grid column which shall be used to display query results.
    /// </summary>
    public class GridColumn
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GridColumn"/> class.
        /// </summary>
        /// <param name="complexRecord">The complex record.</param>
        public GridColumn(GraphObject complexRecord)
        {
            // The column is built only from these three keys. A missing Position key leaves the
            // position to whatever Get returns for an int.
            Name = complexRecord.Get<string>("Name");
            DisplayName = complexRecord.Get<string>("DisplayName");
            Position = complexRecord.Get<int>("Position");
        }


        /// <summary>
        /// Gets or sets the name of the grid column.
        /// </summary>
        /// <value>
        /// The name of the grid column.
        /// </value>
        public string Name { get; set; }


        /// <summary>
        /// Gets or sets the displayed name of the grid column.
        /// </summary>
        /// <value>
        /// The displayed name of the grid column.
        /// </value>
        public string? DisplayName { get; set; }


        /// <summary>
        /// Gets or sets the position of the column in the grid.
        /// </summary>
        /// <value>
        /// The position of the column in the grid.
        /// </value>
        public int Position { get; set; }
    }
}
