/*
 * Recipient shapes with lower-case property names. The JSON shape holds every field of the other
 * two, both id and sid.
 */
namespace Cyverex.PolicyManager.Common
{
    public class WorkItemRecipientInfoJson
    {
        public string id { get; set; }
        public string sid { get; set; }
        public string upn { get; set; }
        public string text { get; set; }
        public string mail { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Same fields as WorkItemRecipientInfoJson, without id.
    /// </summary>
    public class WorkItemADRecipientInfo
    {
        public string sid { get; set; }
        public string upn { get; set; }
        public string text { get; set; }
        public string mail { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Same fields as WorkItemRecipientInfoJson, without sid.
    /// </summary>
    public class WorkItemOfficeRecipientInfo
    {
        public string id { get; set; }
        public string upn { get; set; }
        public string text { get; set; }
        public string mail { get; set; }
        public string type { get; set; }
    }
}
