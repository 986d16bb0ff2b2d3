/*
 * Fully qualified OData Core vocabulary term names for short and long descriptions, written as
 * full literals rather than built from Namespace.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
    public static class WellKnownAnnotationCoreTerms
    {
        public const string Namespace = "Org.OData.Core.V1";
        public const string Description = "Org.OData.Core.V1.Description";
        public const string LongDescription = "Org.OData.Core.V1.LongDescription";
    }
}
