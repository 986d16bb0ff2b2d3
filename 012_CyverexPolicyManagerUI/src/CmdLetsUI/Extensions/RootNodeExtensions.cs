/*
 * Looks up extension settings in the root node tree: FindExtensionNode turns an extension id into
 * its ExtSettingsItem, and FindExtParameter goes on to one named parameter inside that item's
 * settings values.
 */
using System;
using System.Linq;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Extensions
{
    internal static class RootNodeExtensions
    {
        internal static ParameterExtViewModel FindExtParameter(this RootNode root, string extId, string name)
        {
            var extNode = RootNode.FindExtensionNode(root.Children, extId) as ExtSettingsItem;
            if (extNode == null)
            {
                return null;
            }

            ParameterSetExtViewModel extSettingsValues = extNode.SettingsValues;
            if (extSettingsValues == null)
            {
                return null;
            }

            var parameters = extSettingsValues.Parameters;
            if (parameters == null)
            {
                return null;
            }

            // Names match ordinally, ignoring case; with duplicate names the first in list order
            // wins, and no match returns null, as does every missing step above.
            var parameterNode = parameters.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals(a.Name, name));
            return parameterNode;
        }

        internal static ExtSettingsItem FindExtensionNode(this RootNode root, string extId)
        {
            return RootNode.FindExtensionNode(root.Children, extId) as ExtSettingsItem;
        }
    }
}
