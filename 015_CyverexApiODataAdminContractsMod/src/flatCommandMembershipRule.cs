/*
 * A membership rule whose commands are a flat list of parameters, each holding an Id, a value and
 * the CommandId it belongs to.
 */
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class flatCommandParameter
    {
        public string Id { get; set; }
        public string Val { get; set; }
        public string CommandId { get; set; }
    }
    public class flatCommandMembershipRule : membershipRule
    {
        public IEnumerable<flatCommandParameter> Commands { get; set; }
    }
}
