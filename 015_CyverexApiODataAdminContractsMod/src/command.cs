/*
 * One command entry used in rule command lists: its Order, display name, module and version, ids,
 * the command text, three name-value parameter lists and a commandType.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public enum commandType
    {
        /// <summary>
        /// unknown is 0, the value an unset CommandType holds.
        /// </summary>
        unknown = 0,
        cmdLet = 1,
        cmdLetExt = 2
    }

    public class command
    {
        public int Order { get; set; }
        public string DisplayName { get; set; }
        public string Module { get; set; }
        public string ModuleVersion { get; set; }
        public string ExtensionId { get; set; }
        public string CommandId { get; set; }
        public string Command { get; set; }
        public string PropertySetName { get; set; }
        public List<nameValuePair> CommonParameters { get; set; }
        public List<nameValuePair> Parameters { get; set; }
        public List<nameValuePair> BehaviorParameters { get; set; }
        public commandType CommandType { get; set; }
    }
}
