/*
 * Replaces the OData resource-set serializer so that an empty collection produces no resource set
 * at all, while null input and non-empty collections go through the base behaviour unchanged.
 */
using System.Collections;
using System.Linq;
using Microsoft.AspNet.OData.Formatter.Serialization;
using Microsoft.OData;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Configuration.Routing.Extensions
{
    public class NoEmptyCollectionSerializer : ODataResourceSetSerializer
    {
        public NoEmptyCollectionSerializer(ODataSerializerProvider provider) : base(provider)
        {
        }

        public override ODataResourceSet CreateResourceSet(
            IEnumerable resourceSetInstance,
            IEdmCollectionTypeReference resourceSetType,
            ODataSerializerContext writeContext)
        {
            // OfType<object>() lets LINQ's Any run on a non-generic IEnumerable, and it drops null
            // elements, so a collection holding only nulls also counts as empty.
            if (resourceSetInstance != null && !resourceSetInstance.OfType<object>().Any())
            {
                return null;
            }

            return base.CreateResourceSet(resourceSetInstance, resourceSetType, writeContext);
        }
    }
}
