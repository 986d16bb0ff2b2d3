/*
 * Limits for variable formatting; Default allows 5 links and an effectively unlimited collection
 * length of int.MaxValue.
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public class VariableFormatOptions
	{
		public int MaxLinkCount { get; set; }
		public int MaxCollectionLength { get; set; }

		public static readonly VariableFormatOptions Default = new VariableFormatOptions()
		{
			MaxLinkCount = 5,
			MaxCollectionLength = int.MaxValue
		};
	}
}
