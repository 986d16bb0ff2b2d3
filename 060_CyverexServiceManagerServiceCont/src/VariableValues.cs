/*
 * Result of variable expansion: formatted text, raw value, common OData type, a truncation flag
 * and an item count; Empty has empty text.
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public class VariableValues
	{
		public string Formatted { get; set; }
		public object Raw{ get; set; }
		public string CommonOdataType { get; set; }
		public bool Truncated{ get; set; }
		public int CollectionItemCount  { get; set; }

		public static VariableValues Empty = new VariableValues() { Formatted = string.Empty };
	}
}
