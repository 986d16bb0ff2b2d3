using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.OData.Builder;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class webQuery : webRule
    {
        public IEnumerable<settingValue> QuerySettings { get; set; }

        public IEnumerable<command> PreCommands { get; set; }
        public IEnumerable<command> QueryCommands { get; set; }

        public IQueryable<webAction> WebActions { get; set; }

        /// <summary>
        /// The columns of the result grid and the web actions of the query's menu.
        /// </summary>
        public IEnumerable<gridColumn> GridColumns { get; set; }
        public IEnumerable<menuCommand> MenuCommands { get; set; }

        /// <summary>
        /// Get-only and contained, so results are reached through the query and not assigned by
        /// clients.
        /// </summary>
        [Contained]
        public ICollection<queryResult> ResultSet { get; }
    }
}
