using System;

namespace Cyverex.PolicyManager.Model
{
    // A licence assigned to a licensing group: the licence (SKU) and its disabled service plans.
    internal sealed class SaAssignedLicense
    {
        public Guid SkuId { get; set; }

        public Guid[] DisabledPlans { get; set; }
    }
}
