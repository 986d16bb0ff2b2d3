/*
 * Data shapes for approval submissions. An OperationsDataWraper holds a list of operations. Each
 * operation carries a name, a replacement map, a partial-approval flag and ApprovalRequest
 * entries, and each entry lists the properties it changed for one work item.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Common
{
  public class ApprovalRequest
  {
    public string WorkItemId { get; set; }
    public string CyverexSelectedObjectsIds { get; set; }

    /// <summary>
    /// On read this accepts either a single string or an array. On write the list always comes out
    /// as a JSON array.
    /// </summary>
    [JsonConverter(typeof(SingleOrArrayWriteConverter<string>))]
    public List<string> RemoveFromRequest { get; set; }
    public Dictionary<string, string> ParametersDecoded { get; set; }

    public List<PropChangedJson> ChangedProperties { get; set; }
  }

  public class OperationsDataWraper
    {
        public List<ApprovalDataWraper> Operations { get; set; }
    }

    public class ApprovalDataWraper
    {
        public string Operation { get; set; }
        public Dictionary<string, string> ReplaceInMainRequest { get; set; }

        public bool PartialApproval { get; set; }

        public List<ApprovalRequest> ApprovalRequests { get; set; }
    }
}
