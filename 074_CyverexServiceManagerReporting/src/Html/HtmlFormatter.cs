/*
 * Turns property values from a schema-described object graph into HTML fragments for report
 * tables. FormatCell and FormatMainCell wrap the result of FormatValue in a td whose class
 * attribute comes from GetCellStyle. FormatRawValue picks a rendering from the runtime value and
 * its EDM type: reference objects become links, other graph objects become nested key/value
 * tables, lists are joined with line breaks, and booleans, dates, enums and bytes get their own
 * text forms. Nested values are formatted by calling back into FormatValue, and the depth argument
 * is passed along unchanged.
 */
namespace Cyverex.ServiceManager.Reporting.Html
{
	using Cyverex.ServiceManager.Common.Contracts;
	using Cyverex.ServiceManager.Graph.Serialization;
	using Cyverex.ServiceManager.Graph.Serialization.Extensions;
	using Cyverex.ServiceManager.Provider.Contracts;
	using Cyverex.ServiceManager.Provider.Contracts.Extensions;
	using Cyverex.ServiceManager.Reporting.Reports.Html;
	using Cyverex.ServiceManager.Resources;
	using Cyverex.ServiceManager.Schema.Contracts;
	using Cyverex.ServiceManager.Schema.Contracts.Extensions;
	using Cyverex.ServiceManager.Schema.Contracts.Models;
	using Cyverex.ServiceManager.Service.Contracts;
	using Microsoft.OData.Edm;
	using MoreLinq;
	using Newtonsoft.Json.Linq;

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Runtime.InteropServices;

	/// <inheritdoc />
	internal sealed class HtmlFormatter : IHtmlFormatter
	{
		/// <summary>
		/// UTC offset resolved once from the configured zone name; FormatDateValue applies it to
		/// every date.
		/// </summary>
		private readonly TimeSpan timeZone;
		private readonly ISchema schema;
		private readonly IPortalUriFormatter urlFormatter;
		private readonly IAnnotationLookup annotationLookup;

		/// <summary>
		///     Initializes a new instance of the
		///     <see cref="HtmlFormatter" />
		///     class.
		/// </summary>
		public HtmlFormatter(IPortalUriFormatter urlFormatter, ISchema schema, IAnnotationLookup annotationLookup, ITimeZones timeZones, HtmlReportConfig config)
		{
			this.timeZone = timeZones.GetOffsetSpan(config.TimeZone);
			this.schema = schema;
			this.urlFormatter = urlFormatter;
			this.annotationLookup = annotationLookup;
		}

		/// <inheritdoc />
		public string FormatCell(object propValue, HtmlProperty column = null, string extraStyle = null)
		{
			var value = this.FormatValue(propValue, column, 0, column?.Type);

			return $"<td{this.GetCellStyle(propValue, column, extraStyle)}>{value}</td>";
		}

		/// <inheritdoc />
		public string FormatMainCell(object propValue, severity severity, HtmlProperty column = null, string extraStyle = null)
		{
			// Returns null for a severity column when there is no severity, so the caller gets no
			// cell at all for that column.
			if (column?.IsSeverity == true && severity == severity.none)
			{
				return null;
			}

			var value = this.FormatValue(propValue, column, 0, column?.Type);

			// With no severity, a merged severity column spans two columns through GetColSpan(2).
			if (column?.IsSeverityMerged == true && severity == severity.none)
			{
				return $"<td{this.GetCellStyle(propValue, column, extraStyle)}{HtmlHelper.GetColSpan(2)}>{value}</td>";
			}
			else
			{
				return $"<td{this.GetCellStyle(propValue, column, extraStyle)}>{value}</td>";
			}
		}

		/// <summary>
		///     Formats the value.
		/// </summary>
		/// <param name="propValue">The property value.</param>
		/// <param name="valueType">NType of the value.</param>
		/// <returns>The Value formatted based on its internal type.</returns>
		public string FormatValue(object propValue, IEdmType valueType)
		{
			// Calls FormatRawValue directly, so string inputs here do not pass through the
			// HtmlUtils.SanitizeHtml step of the other overload.
			return this.FormatRawValue(propValue, null, 0, valueType);
		}

		/// <summary>
		///     Formats the value.
		/// </summary>
		/// <param name="propValue">The property value.</param>
		/// <param name="column">The column.</param>
		/// <param name="depth">The depth.</param>
		/// <param name="valueType">NType of the value.</param>
		/// <returns>The Value formatted based on its internal type.</returns>
		public string FormatValue(object propValue, HtmlProperty column, int depth, IEdmType valueType)
		{
			var value = this.FormatRawValue(propValue, column, depth, valueType);
			// Only raw string inputs are sanitized; markup built from graphs, links or collections
			// is returned as produced.
			if (propValue?.GetType() == typeof(string))
			{
				value = HtmlUtils.SanitizeHtml(value);
			}

			return value;
		}

		/// <summary>
		///     Formats the value.
		/// </summary>
		/// <param name="propValue">The property value.</param>
		/// <param name="column">The column.</param>
		/// <param name="depth">The depth.</param>
		/// <param name="valueType">NType of the value.</param>
		/// <returns>The Value formatted based on its internal type.</returns>
		private string FormatRawValue(object propValue, HtmlProperty column, int depth, IEdmType valueType)
		{
			valueType ??= column?.Type;

			// The first structural property annotated as shown-as-parent; when it is found and
			// set, a graph is shown as that single property's value instead of a full table.
			IEdmProperty theMostImportantPropInTheWorld = null;

			var structType = valueType?.AsElementType() as EdmStructuredType;
			if (structType != null)
			{
				theMostImportantPropInTheWorld = this.schema
					.GetProperties(structType)
					.FirstOrDefault(p => p.PropertyKind == EdmPropertyKind.Structural && this.annotationLookup.IsShownAsParent(structType, p.Name));
			}

			// Null is checked after the parent-property lookup and returns the column's
			// NullValueDecorator, or null when there is no column.
			if (propValue == null)
			{
				return column?.NullValueDecorator;
			}

			var graph = propValue as GraphObject;
			if (graph != null)
			{
				if (theMostImportantPropInTheWorld != null)
				{
					var value = graph.Get(theMostImportantPropInTheWorld.Name);
					if (value != null)
					{
						return this.FormatValue(value, column, depth, theMostImportantPropInTheWorld.Type?.Definition);
					}
				}

				// oneRow stays true for open types because FormatOpenTypeValue already returns a
				// wrapped nested table.
				var oneRow = true;
				var formattedValue = valueType?.IsOpen() == true
					? this.FormatOpenTypeValue(graph, depth, valueType)
					: this.FormatComplexValue(graph, depth, valueType, out oneRow);

				if (!oneRow)
				{
					return this.NestedTable(formattedValue);
				}

				return formattedValue;
			}

			var graphs = propValue as IEnumerable<GraphObject>;
			if (graphs != null)
			{
				if (theMostImportantPropInTheWorld != null)
				{
					// Gathers the non-null parent-property values. An array typed after the first
					// element lets the recursive call reach the IList branch. If Array.Copy fails
					// because later elements have another type, the empty catch falls through to
					// per-graph formatting.
					var parentProps = graphs.Select(g => g.Get(theMostImportantPropInTheWorld.Name)).Where(a => a != null).ToArray();
					try
					{
						var dominantType = parentProps.Select(a => a.GetType()).FirstOrDefault();
						if (dominantType != null)
						{
							var typedArray = Array.CreateInstance(dominantType, parentProps.Length);
							Array.Copy(parentProps, typedArray, parentProps.Length);

							return this.FormatRawValue(typedArray, column, depth, theMostImportantPropInTheWorld.Type?.Definition);
						}
					}
					catch { }
				}

				// Evaluated lazily, so every graph is formatted again on each enumeration below.
				var collectionOfValues = graphs.Select(a => this.FormatComplexValue(a, depth, valueType?.AsElementType(), out var oneRow));
				if (collectionOfValues != null)
				{
					// A leading "<tr>" means the first graph was not a reference link. Each
					// graph's rows then get a numbered header, e.g. two graphs give "#1" rows
					// followed by "#2" rows, all in one nested table.
					var collectionOfRows = collectionOfValues.FirstOrDefault()?.StartsWith("<tr>") == true;

					if (collectionOfRows)
					{
						var valueIndex = 0;
						return this.NestedTable(string.Join("", collectionOfValues.Select(r => this.GetIndexRow(valueIndex++) + r)));
					}
				}

				// Otherwise, for example a list of reference links, the entries are joined with
				// line breaks.
				return string.Join("<br/>", collectionOfValues);
			}

			if (propValue is bool || valueType?.IsBool() == true)
			{
				return this.FormatBoolValue(propValue);
			}

			if (propValue is DateTime)
			{
				var value = (DateTime)propValue;
				return this.FormatDateValue(value);
			}

			// Uses the clock time without its offset, then shifts it by the configured zone offset
			// like a plain DateTime.
			if (propValue is DateTimeOffset)
			{
				var value = (DateTimeOffset)propValue;
				return this.FormatDateValue(value.DateTime);
			}

			if (propValue.GetType().IsEnum || valueType.IsEnum())
			{
				return this.FormatEnumValue(propValue, column);
			}

			// Arrays, including byte arrays, land here; strings do not implement IList.
			var collection = propValue as IList;
			if (collection != null)
			{
				return this.FormatCollectionValue(collection, column, depth, valueType);
			}

			// A pair holding a reference graph renders as a link. Otherwise the pair's value is
			// shown, and with a null value the pair's own ToString is used.
			if (propValue is KeyValuePair<string, object> kvp)
			{
				if (kvp.Value is GraphObject graphValue)
				{
					var value = this.FormatLinkValue(graphValue);
					if (value != null)
					{
						return value;
					}
				}

				var pair = propValue as KeyValuePair<string, object>?;

				var finalValue = pair?.Value;
				if (finalValue != null)
				{
					return finalValue.ToString();
				}
			}

			return propValue.ToString();
		}

		private string FormatOpenTypeValue(GraphObject graph, int depth, IEdmType valueType)
		{
			graph.Properties.GroupBy(p => p.Key.Split('@').FirstOrDefault()).ForEach(
				p =>
				{
					var prop = p.Key;
					if (p.Count() > 1)
					{
						var newName = graph.Get(this.GetInstanceAnnoattion(prop, "displayName"))?.ToString() ?? prop;
						var value = graph.Get(prop);

						p.ForEach(pp => graph.Properties.Remove(pp.Key));

						if (value != null)
						{
							graph.Properties.Add(newName, value);
						}
					}
				});

			// With no type, this goes through FormatComplexValue and comes back already wrapped by
			// NestedTable.
			return this.FormatValue(graph, null, depth, null);
		}

		/// <summary>
		///     Formats the type of the link.
		/// </summary>
		/// <param name="graph">The graph.</param>
		public string FormatLinkValue(GraphObject graph)
		{
			// Needs name, path and type. Path falls back to the original path and type to the link
			// type. A path of "undefined" gives only the HTML-encoded name, without a link.
			var objName = graph.GetObjectName();
			var objPath = graph.GetObjectPath() ?? graph.GetOriginalPath();
			var objType = graph.GetObjectType() ?? graph.GetLinkType();

			if (!string.IsNullOrEmpty(objPath) && !string.IsNullOrEmpty(objName) && !string.IsNullOrEmpty(objType))
			{
				if (objPath == "undefined")
				{
					return WebUtility.HtmlEncode(objName);
				}
				else
				{
					return this.urlFormatter.BuildTypedReference(objPath, objType, objName);
				}
			}

			return null;
		}

		/// <summary>
		///     Determines whether the provided graph contains a reference to another instance.
		/// </summary>
		/// <param name="graph">The graph.</param>
		public bool IsReferenceObject(GraphObject graph)
		{
			// Uses the same three-value test as FormatLinkValue but builds no link.
			var objName = graph.GetObjectName();
			var objPath = graph.GetObjectPath();
			if (objPath == null)
			{
				objPath = graph.GetOriginalPath();
			}

			var objType = graph.GetObjectType() ?? graph.GetLinkType();

			return !string.IsNullOrEmpty(objPath) && !string.IsNullOrEmpty(objName) && !string.IsNullOrEmpty(objType);
		}

		private string FormatComplexValue(GraphObject graph, int depth, IEdmType valueType, out bool isOneRow)
		{
			var referenceLink = this.FormatLinkValue(graph);

			isOneRow = referenceLink != null;

			if (isOneRow)
			{
				return referenceLink;
			}

			var props = graph.Properties.Where(prop => prop.Value != null && !prop.Key.EndsWith("@odata.type") && !prop.Key.Equals(
				"objectType"));

			// The type named by the graph itself takes precedence over the type passed in, for
			// hidden-property filtering.
			var type = this.schema.GetStructuredType(graph.GetObjectType()) ?? valueType as IEdmStructuredType;
			if (type != null)
			{
				props = props.Where(prop => !this.annotationLookup.IsHidden(type, prop.Key));
			}

			return string.Join("", props.Select(prop => $"<tr><td>{WebUtility.HtmlEncode(prop.Key)}</td><td>{this.FormatValue(prop.Value, null, depth, null)}</td></tr>"));
		}

		private string FormatEnumValue(object value, HtmlProperty column)
		{
			var rawString = value?.ToString();
			// A severity column renders a div classed "severity <value>", followed by the
			// Pascalized text when IsIconWithText is set.
			if (rawString != null && column?.IsSeverity == true)
			{
				var severity = rawString;

				var iconHtml = HtmlHelper.AddDiv(string.Empty, $"severity {severity}");
				if (column.IsIconWithText)
				{
					iconHtml += " " + value.ToString().Pascalize();
				}

				return iconHtml;
			}

			if (rawString != null)
			{
				if (column?.PossibleValues != null)
				{
					// A value found in the column's possible values is shown under that item's
					// Name; otherwise the Pascalized raw text is returned.
					var possibleSemanticValueItem = column.PossibleValues.Items.FirstOrDefault(pvi => rawString.Is(pvi.Value.ToString()));

					if (possibleSemanticValueItem != null)
					{
						return possibleSemanticValueItem.Name;
					}
				}
			}

			return rawString?.Pascalize();
		}

		private string FormatBoolValue(object value)
		{
			// Camelizes "True" to "true". A null value gives the camelized text of false.
			return value?.ToString().Camelize() ?? false.ToString().Camelize();
		}

		private string FormatCollectionValue(IList collection, HtmlProperty column, int depth, IEdmType valueType)
		{
			if (collection is IEnumerable<byte> binaryCollection)
			{
				var binaryData = collection is byte[] b ? b : binaryCollection.ToArray();
				// Exactly 16 bytes, the size of a Guid, are rendered as a Guid. Longer runs over
				// 256 bytes become a fixed message, and the rest become spaced hex, e.g. {0x0A,
				// 0xFF} gives "0A FF".
				if (collection.Count == Marshal.SizeOf<Guid>())
				{
					return new Guid(binaryData).ToString();
				}

				if (collection.Count > 256)
				{
					return Messages.Reporting_BinaryValue;
				}
				else
				{
					return BitConverter.ToString(binaryData).Replace("-", " ");
				}
			}

			// Other lists format each element with the element type of valueType and join them
			// with "<br>".
			return string.Join("<br>", collection.OfType<object>().Select(v => this.FormatValue(v, column, depth, valueType?.AsElementType())));
		}

		private string FormatDateValue(DateTime value)
		{
			return value.ToStringForZone(this.timeZone);
		}

		public string GetStyleClass(params string[] names)
		{
			if (names == null)
			{
				return string.Empty;
			}

			// Null entries still go into the join as empty strings; trimming removes leading and
			// trailing gaps, e.g. (null, "x") gives " class=\"x\"".
			var any = names.Where(n => n != null).Any();
			if (!any)
			{
				return string.Empty;
			}

			return " class=\"" + string.Join(' ', names).Trim() + "\"";
		}

		private string GetCellStyle(object propValue, HtmlProperty column, string extraStyle = null)
		{
			if (column == null)
			{
				return null;
			}

			string typeStyle = null;
			if (column.IsSeverity)
			{
				typeStyle = "spncol";
			}
			else if (propValue is DateTime || propValue is DateTimeOffset || column.Type.IsDateTime() || column.IsSeverityMerged)
			{
				typeStyle = "action";
			}

			// Appending to a null typeStyle gives " main"; GetStyleClass trims the leading space.
			// A severity main column gets "spncol main".
			if (column.Main)
			{
				typeStyle += " main";
			}

			if (column.Name == "nestedDisplayType")
			{
				typeStyle += " nwrp";
			}

			return this.GetStyleClass(typeStyle, extraStyle);
		}

		private string NestedTable(string tableContent)
		{
			return $"<table class=\"{"nested"} {"cplx"}\">{tableContent}</table>";
		}

		/// <summary>
		/// Row numbers start at 1 for index 0.
		/// </summary>
		private string GetIndexRow(int i)
		{
			return $"<tr><td colSpan=\"2\">#{(i + 1)}</td></tr>";
		}

		private string GetInstanceAnnoattion(string propName, string additionalProp)
		{
			return $"{propName}@{"cyverex.schema"}.{additionalProp}";
		}
	}
}
