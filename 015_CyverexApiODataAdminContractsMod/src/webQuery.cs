/*
 * A webRule query with settings, pre and query commands, the web actions linked to it, and
 * contained queryResult rows; objectPicker derives from it.
 */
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

        [Contained]
        public ICollection<queryResult> ResultSet { get; }
    }
}
