/*
 * Names of the OData system segments with their $ prefix, used to render and filter URL suffixes.
 */
namespace Cyverex.Graph.Client.OData
{
    public sealed class WellKnownUrlSegments
    {
        public const string Entity = "$entity";
        public const string Ref = "$ref";
        public const string Value = "$value";
        public const string Metadata = "$metadata";
        public const string Batch = "$batch";
        public const string Count = "$count";
    }
}
