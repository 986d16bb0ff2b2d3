using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// A web action offered in a web query's menu, with its place and the group it is shown in.
    /// </summary>
    public class menuCommand
    {
        public Guid CommandId { get; set; }
        public int Order { get; set; }
        public string GroupName { get; set; }
    }
}
