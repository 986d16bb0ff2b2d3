/*
 * Base for the services that build form descriptions (FormInfo) for existing or new objects. For
 * an existing object, it fetches the effective annotations through the external request service,
 * sorts them by target, and passes them to a derived class's override. Derived classes also
 * implement new-object forms and can use the title helper, EDM type lookup and property listing
 * defined here. The constructor rejects null dependencies.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts;
using Cyverex.ServiceManager.JsonScheme.Annotations.Extentions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using EnsureThat;
using Microsoft.Extensions.Primitives;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
    internal abstract class FormAnnotationsService : IFormAnnotationsService
    {
        protected readonly IExternalRequestService requestService;
        protected readonly ISchema edmScheme;
        private readonly IQueryFactory queryFactory;

        public FormAnnotationsService(IExternalRequestService requestService, ISchema edmScheme, IQueryFactory queryFactory)
        {
            EnsureArg.IsNotNull(requestService, nameof(requestService));
            EnsureArg.IsNotNull(edmScheme, nameof(edmScheme));
            EnsureArg.IsNotNull(queryFactory, nameof(queryFactory));

            this.requestService = requestService;
            this.edmScheme = edmScheme;
            this.queryFactory = queryFactory;
        }

        /// <summary>
        /// The annotations action is called with no parameters or custom options. If the result is
        /// not an annotation sequence, the "as" cast yields null and OrderBy throws.
        /// </summary>
        public async Task<FormInfo> GetExistingObjectInfoAsync(string objectPath)
        {
            var path = new SchemePath(objectPath);

            var effectiveAnnotations = (await requestService.ExecuteActionAsync(path.EffectiveAnnotationsPath, null, customQueryOptions: null) as IEnumerable<effectiveAnnotation>)
                .OrderBy(p => p.target).ToArray();


            return await GetExistingObjectInfoAsync(path, effectiveAnnotations);
        }

        protected abstract Task<FormInfo> GetExistingObjectInfoAsync(SchemePath path, effectiveAnnotation[] effectiveAnnotations);

        public abstract Task<FormInfo> GetNewObjectInfoAsync(string objectType);

        /// <summary>
        /// The title property name comes from the TitleProperty term and defaults to "name". The
        /// title counts as read-only when no property has that name or its ReadOnly term is true.
        /// The description is always the "description" property, with the same read-only rule.
        /// Facts come from the ObjectFacts term and may be null.
        /// </summary>
        protected virtual ObjectTitleInfo GetObjectTitle(string objectType, IEnumerable<IEdmProperty> properties, effectiveAnnotation[] effectiveAnnotations)
        {
            var titlePropertyName = effectiveAnnotations.GetTermValue<string>(objectType, Schema.Contracts.Constants.ShortTerms.TitleProperty) ?? "name";
            var titleProperty = properties.FirstOrDefault(p => p.Name == titlePropertyName);
            var titleReadOnly = titleProperty == null || effectiveAnnotations.GetPrimitiveTermValue<bool>(objectType, titleProperty.Name, Schema.Contracts.Constants.ShortTerms.ReadOnly) == true;

            var descriptionProperty = properties.FirstOrDefault(p => p.Name == "description");
            var descriptionReadOnly = descriptionProperty == null || effectiveAnnotations.GetPrimitiveTermValue<bool>(objectType, descriptionProperty.Name, Schema.Contracts.Constants.ShortTerms.ReadOnly) == true;
            var facts = effectiveAnnotations.GetTermValue<string[]>(objectType, Schema.Contracts.Constants.ShortTerms.ObjectFacts);

            return new ObjectTitleInfo(titlePropertyName, titleReadOnly, "description", descriptionReadOnly, facts);
        }

        /// <summary>
        /// Null in this base class; derived classes can override it to supply extra query options.
        /// </summary>
        protected virtual IDictionary<string, StringValues> CustomQueryOptions
        {
            get => null;
        }

        /// <summary>
        /// Resolves the entity type by building a query path from the scheme path string.
        /// </summary>
        protected IEdmEntityType GetEdmEntityType(string schemePath) => queryFactory.CreatePath(schemePath).EntityType;

        /// <summary>
        /// Property listing is delegated to the schema, so which inherited or navigation properties
        /// appear depends on ISchema.GetProperties.
        /// </summary>
        protected IEnumerable<IEdmProperty> GetTypeProps(IEdmStructuredType structuredType) => edmScheme.GetProperties(structuredType);
    }
}
