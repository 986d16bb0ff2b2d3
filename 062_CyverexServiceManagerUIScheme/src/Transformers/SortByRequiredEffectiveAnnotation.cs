/*
 * Orders entity properties by a weight taken from the effective annotation whose target matches
 * each property's path. Targets are compared case-insensitively and the first match wins. A
 * property with no matching annotation weighs zero.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.UIScheme.Extentions;
using EnsureThat;
using Microsoft.OData.Edm;
using system = Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.UIScheme.Transformers;

internal class SortByRequiredEffectiveAnnotation : IComparer<IEdmProperty>
{
    private readonly system.effectiveAnnotation[] propertyAnnotations;

    public SortByRequiredEffectiveAnnotation(system.effectiveAnnotation[] propertyAnnotations)
    {
        EnsureArg.IsNotNull(this.propertyAnnotations = propertyAnnotations, nameof(propertyAnnotations));
    }

    private int GetAnnotationWeight(system.effectiveAnnotation annotationValues)
    {
        // Weights sum to a value from -3 to 2: Required +1, DefaultSet +1, ReadOnly -3; a null
        // annotation gives 0.
        var requiredWeight = annotationValues?.Get<bool?>(Constants.ShortTerms.Required) == true ? 1 : 0;
        var readOnlyWeight = annotationValues?.Get<bool?>(Constants.ShortTerms.ReadOnly) == true ? -3 : 0;
        var defaultSetWeight = annotationValues?.Get<bool?>(Constants.ShortTerms.DefaultSet) == true ? 1 : 0;

        var weight = requiredWeight + readOnlyWeight + defaultSetWeight;
        return weight;
    }

    public int Compare(IEdmProperty x, IEdmProperty y)
    {
        var xPath = x.GetPath();
        var yPath = y.GetPath();

        var xAnnotation = propertyAnnotations.FirstOrDefault(a => a.target.Equals(xPath, StringComparison.OrdinalIgnoreCase));
        var yAnnotation = propertyAnnotations.FirstOrDefault(a => a.target.Equals(yPath, StringComparison.OrdinalIgnoreCase));
        
        var xWeight = GetAnnotationWeight(xAnnotation);
        var yWeight = GetAnnotationWeight(yAnnotation);
        
        // Ascending sorts put lower weights first. A read-only property (-3) against a required
        // one (1) gives -4, so the read-only one comes first.
        var weightComparison = xWeight - yWeight;

        return weightComparison;
    }
}
