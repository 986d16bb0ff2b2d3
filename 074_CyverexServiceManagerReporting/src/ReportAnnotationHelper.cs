/*
 * Resolves report metadata for an OData request path from annotations supplied by the annotation
 * service: a readable title for the entity set and the ordered default grid columns.
 * GetEntitySetName prefers a DisplayName annotation and falls back to a beautified raw name, while
 * GetDefaultColumns reads per-property GridColumnPosition annotations. Neither method keeps state
 * between calls beyond the injected service.
 */
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.Linq;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.UriParser;

namespace Cyverex.ServiceManager.Reporting
{
    internal sealed class ReportAnnotationHelper : IReportAnnotationHelper
    {
        private readonly ILog logger;
        private readonly IAnnotationService annotationService;

        public ReportAnnotationHelper(IAnnotationService annotationService, ILog logger)
        {
            this.logger = logger;
            this.annotationService = annotationService;
        }

        public string GetEntitySetName(IRequestPath entitySet)
        {
            effectiveAnnotation extendedEntity;

            // When the path ends in a navigation property, the title comes from that property's
            // annotation on its declaring type rather than from the entity type it targets.
            var navigationSegment = entitySet.LastSegment as NavigationPropertySegment;

            if (navigationSegment != null)
            {
                extendedEntity = annotationService.GetPropertyAnnotation(navigationSegment.NavigationProperty.DeclaringType, navigationSegment.NavigationProperty.Name, Constants.ShortTerms.DisplayName);
            }
            else
            {
                extendedEntity = annotationService.GetTypeAnnotation(entitySet.EntityType, Constants.ShortTerms.DisplayName);
            }

            var displayName = extendedEntity?.Get<string>(Constants.ShortTerms.DisplayName);

            // A missing annotation and an empty value both fall back to beautifying the same name
            // whose annotation was looked up.
            if (string.IsNullOrEmpty(displayName))
            {
                var name = navigationSegment != null ? navigationSegment.NavigationProperty.Name : entitySet.EntityType.Name;
                displayName = Constants.DisplayNameHelper.Beautify(name, true);
            }

            return displayName;
        }

        public string[] GetDefaultColumns(IRequestPath entitySet)
        {
            var positions = annotationService.GetPropertiesAnnotations(entitySet.EntityType, Constants.ShortTerms.GridColumnPosition);

            // Filter only entries that have position
            var filteredPositions = positions.Where(a => a.IsNotNullValue(Constants.ShortTerms.GridColumnPosition));

            // Order by position
            var orderedPositions = filteredPositions.OrderBy(a => a.GetTermIntValue(Constants.ShortTerms.GridColumnPosition) ?? 0);

            // Take the last segment from target (the property name) and return it as column definition
            var columns = orderedPositions.Select(a => a.target.Split('/').LastOrDefault());

            return columns.ToArray();
        }
    }
}
