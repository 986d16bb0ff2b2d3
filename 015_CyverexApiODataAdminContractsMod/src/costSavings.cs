/*
 * Four decimal savings amounts: TotalSavings, AutomationSavings, WebSavings and SsSavings.
 */
namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    public class costSavings
    {
        public decimal TotalSavings { get; set; }
        public decimal AutomationSavings { get; set; }
        public decimal WebSavings { get; set; }
        public decimal SsSavings { get; set; }
    }
}
