/*
 * A membership rule whose members come from its query commands.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class queryMembershipRule : membershipRule
    {
        public IEnumerable<command> QueryCommands { get; set; }
    }
}
