/*
 * Adds an Id property whose value lives in the inherited CGraphProperties store rather than a
 * field.
 */
namespace Cyverex.Graph.PowerShell.Model
{
    public class IdentifableEntity : Resource
    {

        public string Id
        {
            get
            {
                return CGraphProperties.Get<string>("Id");
            }
            set
            {
                // Uses the same "Id" key as the getter, so renaming only one would break reading
                // back.
                CGraphProperties.Set<string>("Id", value);
            }
        }
    }
}
