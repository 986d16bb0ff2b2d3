/*
 * actionConfig subtype with no members of its own, carrying the display name Object Location
 * Discovery and its graph type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Object Location Discovery")]
    public class objectLocationActionConfig : actionConfig
    {
        public objectLocationActionConfig() { objectType = "cyverex.graph.objectLocationActionConfig"; }
    }
}
