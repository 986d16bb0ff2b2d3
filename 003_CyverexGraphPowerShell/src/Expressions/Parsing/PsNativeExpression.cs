// ReSharper disable MergeConditionalExpression

namespace Cyverex.Graph.PowerShell.Expressions.Parsing
{
	internal sealed class PsNativeExpression
	{
		public string Name { get; set; }

		/// <summary>
		/// The name without a leading $, e.g. "$user" gives "user"; other names and null pass
		/// through unchanged.
		/// </summary>
		public string Alias => Name == null ? Name : Name.StartsWith("$") ? Name.Substring(1) : Name;

		public PsNativeExpression Property { get; set; }
	}
}
