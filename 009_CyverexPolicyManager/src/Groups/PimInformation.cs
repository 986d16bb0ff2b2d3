/*
 * Carries a single settable Guid, RuleId, with no other data or behavior.
 */
using Cyverex.PolicyManager.Groups;
using System;

namespace Cyverex.PolicyManager.Groups
{
    public class PimInformation
    {
        public Guid RuleId { get; set; }
    }
}
