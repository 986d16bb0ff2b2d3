/*
 * Collects the class-name strings used in generated HTML report markup as constants, so every use
 * of a style shares one spelling. Because they are const, each value is inlined into calling code
 * at compile time.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
namespace Cyverex.ServiceManager.Reporting.Html;

internal static class HtmlStyles
{
	internal const string Odd = "odd";
	internal const string Even = "even";
	internal const string NoWrap = "nwrp";
	internal const string Nested = "nested";
	internal const string Modprop = "modprop";
	internal const string Complex = "cplx";
	internal const string NoPadding = "nopad";
	internal const string Container = "con";
	internal const string Major = "major";
	internal const string Main = "main";
	internal const string Splitter = "splitter";
	/// <summary>
	/// The value rowsplit is not derived from the member name, unlike most neighbours, so match
	/// markup by value rather than by name.
	/// </summary>
	internal const string BoldSplitter = "rowsplit";

	internal const string PropName = "propName";
	internal const string PropValues = "propValues";
	internal const string GrouppedColumns = "grouppedColumns";

	internal const string GenericColumns = "genericColumns";
	internal const string GroupPropName = "groupPropName";
	internal const string Group = "group";
	internal const string Summary = "summary";
	internal const string Spncol = "spncol";
	internal const string Number = "number";
	internal const string Counter = "counter";
}
