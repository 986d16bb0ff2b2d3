using System;
using System.Linq;

namespace Cyverex.PolicyManagerUI.Utils
{
    /// <summary>
    /// The dynamic groups' target exclusions: an extension setting (AD_DGTargetExclusions, Office365_DGTargetExclusions)
    /// lists, one a line or separated by ';', the objects no dynamic group may be made for.
    /// </summary>
    public static class DynamicGroupHelper
    {
        public static bool IsExclusion(string id, string exclusions)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(exclusions))
            {
                return false;
            }
            return exclusions.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim())
                .Any(e => string.Equals(e, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
