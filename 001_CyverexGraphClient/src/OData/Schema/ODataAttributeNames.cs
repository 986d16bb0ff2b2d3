/*
 * Instance annotation key that carries an entity's id in OData JSON payloads.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
    public static class ODataAttributeNames
    {
        public const string Id = "@odata.id";
    }
}
