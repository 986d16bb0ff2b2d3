/*
 * Holds one extension entry as an id, a name and a version for display. Its GoLink command
 * searches the root node's children for the extension node with the matching id and, when found,
 * selects it in the parent configuration view and refreshes all bindings.
 */
using System.Windows.Input;
using Cyverex.CommonUI;

// ReSharper disable once CheckNamespace
namespace Cyverex.PolicyManagerUI
{
	public class VersionObj : VMBase
	{
		public ConfigWindowViewModel ParentVM { get; set; }
		public string ExtName { get; set; }
		public string ExtId { get; set; }
		public string ExtVersion { get; set; }

		public VersionObj(ConfigWindowViewModel parentVM, string extId, string extName, string extVersion)
		{
			ParentVM = parentVM;
			ExtId = extId;
			ExtName = extName;
			ExtVersion = extVersion;
		}

		/// <summary>
		/// Nothing changes when no node matches ExtId.
		/// </summary>
		public ICommand GoLink => new RCommand(() =>
		                                       {
			                                       var node = RootNode.FindExtensionNode(RootNode.GetRootNode().Children, ExtId);
			                                       if (node != null)
			                                       {
				                                       ParentVM.SelItem = node;
				                                       Notify(string.Empty);
			                                       }
		                                       }, () => true);
	}
}
