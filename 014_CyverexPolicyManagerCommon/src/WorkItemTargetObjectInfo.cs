/*
 * Target object shapes for the two sides, which differ only in their key field: objectGuid or id.
 */
namespace Cyverex.PolicyManager.Common
{
    public class WorkItemADTargetObjectInfo
    {
        public string objectGuid { get; set; }
        public string text { get; set; }
        public string upn { get; set; }
        public string mail { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Shares text, upn, mail and type with the AD shape, with id in place of objectGuid.
    /// </summary>
    public class WorkItemOfficeTargetObjectInfo
    {
        public string id { get; set; }
        public string text { get; set; }
        public string upn { get; set; }
        public string mail { get; set; }
        public string type { get; set; }
    }
}
