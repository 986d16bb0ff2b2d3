using System.Collections.Generic;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Provider.Query.Visitors
{
    /// <summary>
    /// Walks a filter tree and collects the name of every property it reaches, each name once,
    /// in the order first met.
    /// </summary>
    public sealed class AttrCollectorVisitor : TextNodeVisitor
    {
        private readonly List<string> collected = new();

        public IEnumerable<string> Collected => collected;

        protected override string TranslateProperty(QueryNode sourceNode, string edmPropertyName, IEdmStructuredType declaringType)
        {
            var ret = base.TranslateProperty(sourceNode, edmPropertyName, declaringType);

            // Casts come through here with a qualified type name, which is not a property.
            if (!edmPropertyName.Contains('.') && !collected.Contains(edmPropertyName))
            {
                collected.Add(edmPropertyName);
            }

            return ret;
        }
    }
}
