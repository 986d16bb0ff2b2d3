/*
 * Subclass of effectiveAnnotation whose constructor only sets its own object type string.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

public class operationEffectiveAnnotation : effectiveAnnotation
{
    public operationEffectiveAnnotation()
    {
        this.SetObjectType("cyverex.graph.operationEffectiveAnnotation");
    }
}
