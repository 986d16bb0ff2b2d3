namespace Cyverex.ServiceManager.Reporting.Html
{
	using Cyverex.ServiceManager.Common.Contracts;
	using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

	using Microsoft.OData.Edm;

	using System.Collections.Generic;

	/// <summary>
	///     DDM:DisplayModel represents the Adaptive Display Model (ADM) that is presented to the user.
	/// </summary>
	internal class HtmlProperty
	{
		/// <summary>
		///     Gets or sets the type.
		/// </summary>
		/// <value>
		///     The type.
		/// </value>
		internal IEdmType Type { get; set; } = EdmCoreModel.Instance.GetUntypedType();

		/// <summary>
		///     Gets or sets the column semantic name.
		/// </summary>
		/// <value>
		///     The column semantic name.
		/// </value>
		internal string Name { get; set; }

		/// <summary>
		///     Gets or sets the column semantic object type.
		/// </summary>
		/// <value>
		///     The column semantic object type.
		/// </value>
		internal string ObjectType { get; set; }

		/// <summary>
		///     Gets or sets the column index.
		/// </summary>
		/// <value>
		///     The column index.
		/// </value>
		internal int Index { get; set; }

		/// <summary>
		///     Gets or sets the display name of the column.
		/// </summary>
		/// <value>
		///     The display name of the column.
		/// </value>
		internal string DisplayName { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether this column is a complex.
		/// </summary>
		/// <value>
		///     <c>true</c> if complex; otherwise, <c>false</c>.
		/// </value>
		internal bool Complex { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether this instance is severity.
		/// </summary>
		/// <value>
		///     <c>true</c> if this instance is severity; otherwise, <c>false</c>.
		/// </value>
		internal bool IsSeverity { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether the severity is shown as icon with text.
		/// </summary>
		/// <value>
		///     <c>true</c> if this instance is severity; otherwise, <c>false</c>.
		/// </value>
		internal bool IsIconWithText { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether [1st cp] is comes from merged column.
		///     Query results have frequently 1st and 3rd column with same severity icon
		///     /
		/// </summary>
		/// <value>
		///     <c>true</c> if [1st cp severity]; otherwise, <c>false</c>.
		/// </value>
		internal bool IsSeverityMerged { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether this instance is Categories.
		/// </summary>
		/// <value>
		///     <c>true</c> if this instance is Categories; otherwise, <c>false</c>.
		/// </value>
		internal bool IsCategories { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether this instance is main.
		/// </summary>
		/// <value>
		///     <c>true</c> if this instance contains name in the query results; otherwise, <c>false</c>.
		/// </value>
		internal bool Main { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether [is unformating].
		///     Some Domains might promiss formatted value in context parameter,
		///     Can by human readable value or another technica representation...
		/// </summary>
		/// <value>
		///     <c>true</c> if [is unformating]; otherwise, <c>false</c>.
		/// </value>
		internal bool IsHtmlFormatter { get; set; }

		/// <summary>
		///     Gets or sets the value placement.<see cref="https://developer.microsoft.com/en-us/microsoft-edge/platform/documentation/dev-guide/css/floats-and-exclusions/#property-float" />
		/// </summary>
		/// <value>
		///     The value placement.
		/// </value>
		internal ValuePlacement Placement { get; set; }

		/// <summary>
		///     Gets or sets the th children.
		/// </summary>
		/// <value>
		///     The th children.
		/// </value>
		internal List<HtmlProperty> Children { get; set; }

		/// <summary>
		///     Gets or sets the style class.
		/// </summary>
		/// <value>
		///     The style class.
		/// </value>
		internal string Class { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether this <see cref="HtmlProperty" /> is counter.
		/// </summary>
		/// <value>
		///     <c>true</c> if counter; otherwise, <c>false</c>.
		/// </value>
		internal bool Counter
		{
			get
			{
				return this.Name == null;
			}
		}

		/// <summary>
		///     Gets or sets a value indicating whether the CollectionOfComplex is a projection of modPro semantic.
		/// </summary>
		/// <value>
		///     <c>true</c> if this is a modProps projection; otherwise, <c>false</c>.
		/// </value>
		internal bool ModPropsCollection { get; set; }

		/// <summary>
		///     Gets or sets a value indicating whether this content is VisibleOnUI.
		/// </summary>
		/// <value>
		///     <c>true</c> if VisibleOnUI; otherwise, <c>false</c>.
		/// </value>
		internal bool VisibleOnUI { get; set; }

		internal bool ShowAsParent { get; set; }

		/// <summary>
		///     Possible enum values for this property.
		/// </summary>
		/// <value>
		///     The Enum values if this property is enum, otherwise null
		/// </value>
		internal PossibleValues PossibleValues { get; set; }

		/// <summary>
		///     DOM5017 - Value for null.
		///     Decorator which will used when null value is detected.
		///     By default is empty, a notable exception is DDMMime content type.
		/// </summary>
		/// <value>
		///     The null value decorator.
		/// </value>
		internal string NullValueDecorator { get; set; }

		/// <summary>
		///     String representation of this HTML metadata column.
		/// </summary>
		/// <returns>String representation of attribute formatting.</returns>
		public override string ToString()
		{
			return $"{Name} {DisplayName} {Index} {Placement} Sev: {IsSeverity} PostSev:{IsSeverityMerged}";
		}
	}
}
