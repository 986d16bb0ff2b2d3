/*
 * Adds the Id property, stored in the inherited bag under the key Id.
 */
namespace Cyverex.Graph.PowerShell.Model
{
    // microsoft.graph.entityType
    public class IdentifiableEntity : Resource
    {
        public string Id
        {
            get { return CGraphProperties.Get<string>("Id"); }
            set { CGraphProperties.Set("Id", value); }
        }
    }
}
