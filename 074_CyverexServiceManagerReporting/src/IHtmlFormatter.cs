/*
 * Declares how values become HTML cell and value text, with optional column metadata and extra
 * style, and a severity variant for main cells. It also declares a check for reference objects and
 * a helper that merges style names into one class string.
 */
using Cyverex.ServiceManager.Reporting.Html;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Microsoft.OData.Edm;

#nullable enable

namespace Cyverex.ServiceManager.Reporting;

internal interface IHtmlFormatter
{
	string FormatMainCell(object? propValue, severity severity, HtmlProperty? column = default, string? extraStyle = default);
	string FormatCell(object? propValue, HtmlProperty? column = default, string? extraStyle = default);
	string FormatValue(object? propValue, IEdmType valueType);
	string FormatValue(object? propValue, HtmlProperty column, int depth, IEdmType valueType);
	bool IsReferenceObject(GraphObject graph);
	string GetStyleClass(params string[] names);
}
