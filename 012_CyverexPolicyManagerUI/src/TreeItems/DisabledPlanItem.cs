/*
 * Holds a SKU identifier and plan name as two settable strings.
 */
namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class DisabledPlanItem
    {
        public string SkuId { get; set; }

        public string PlanName { get; set; }

    }
}
