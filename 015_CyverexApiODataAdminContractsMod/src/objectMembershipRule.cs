/*
 * A membership rule that lists its members directly as target objects.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class objectMembershipRule : membershipRule
    {
        public IEnumerable<targetObject> Objects { get; set; }
    }
}
