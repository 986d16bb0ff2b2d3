/*
 * Decides whether the current product license allows access to entity types, navigation properties
 * and bound operations, and removes or changes schema annotations the license does not cover. The
 * license state is fetched from the licensing service on first use and kept until Reset. Each
 * type, property or operation target becomes a LicenseAnnotation: four licensing terms are read
 * from the annotation service and their tiers are matched against the licensed tiers. These
 * verdicts are cached by target string, so request validation, path checks and annotation
 * rewriting share one computed result per target. Reset or ResetAsync clears both caches together,
 * so verdicts are rebuilt against a newly fetched license state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

using log4net;

using Microsoft.OData.Edm;

using static Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Licensing
{
    /// <summary>
    /// Implements a license check.
    /// </summary>
    public class LicenseCheck : ILicenseAnnotationService, ILicenseCheck, ISchemaCache
    {
        private readonly ILog logger;
        private readonly ISchema schema;
        private readonly IQueryFactory queryFactory;
        private readonly ILicensingService licensingService;
        private readonly IAnnotationService annotationService;
        private readonly ISubscriptionService subscriptionService;

        /// <summary>
        /// Filled by the first call that needs license state and cleared by Reset; null means not
        /// fetched yet. Because the null check happens before the await, two callers racing on the
        /// first fetch can each call the licensing service, and the later assignment is kept.
        /// </summary>
        private ProductLicenseInfo productInfo;
        /// <summary>
        /// Cache of computed license verdicts keyed by annotation target; operation entries use the
        /// operation target followed by the entity type's full name. Every entry was derived from
        /// productInfo, which is why Reset clears both together.
        /// </summary>
        private ConcurrentDictionary<string, LicenseAnnotation> annotations;
        /// <summary>
        /// Terms passed to every annotation service lookup: the tier list, behaviour flags, the
        /// read-only operation flag and promotion text.
        /// </summary>
        private readonly string[] licenseAnnotationTerms = new[]
        {
            Schema.Contracts.Constants.ShortTerms.LicensingTiers,
            Schema.Contracts.Constants.ShortTerms.LicensingBehaviour,
            Schema.Contracts.Constants.ShortTerms.ReadOnlyOperation,
            Schema.Contracts.Constants.ShortTerms.LicensingPromotionText
        };

        /// <summary>
        /// Creates a new instance of <see cref="LicenseCheck"/> class.
        /// </summary>
        public LicenseCheck(
            ILog logger,
            ISchema schema,
            IQueryFactory queryFactory,
            ILicensingService licensingService,
            IAnnotationService annotationService,
            ISubscriptionService subscriptionService
            )
        {
            this.schema = schema;
            this.logger = logger;
            this.licensingService = licensingService;
            this.annotationService = annotationService;
            this.subscriptionService = subscriptionService;
            this.queryFactory = queryFactory;
            annotations = new ConcurrentDictionary<string, LicenseAnnotation>();
        }

        /// <summary>
        /// Gets a value indicating the product license is valid.
        /// </summary>
        /// <returns>A valid task.</returns>
        public async Task<bool> IsValidStateAsync()
        {
            var info = await GetProductInfoAsync();
            // A null license state counts as invalid rather than throwing, but exceptions from the
            // licensing service are not caught here, unlike the license type queries below.
            return info?.IsValidProductState ?? false;
        }

        /// <summary>
        /// Gets a value indicating the product license is valid and the specified <paramref name="feature"/> is available.
        /// </summary>
        /// <param name="feature">The feature to check.</param>
        /// <param name="level">The requested license level.</param>
        /// <returns>A valid task.</returns>
        public async Task<bool> IsValidFeatureAsync(string feature, int level)
            => feature.IsEmpty()
            ? false
            : (await GetProductInfoAsync()).Tiers.Any(lt => feature == lt.feature && level <= lt.level);

        /// <summary>
        /// Gets a value indicating the specified <paramref name="objectPath" /> is valid for readable.
        /// </summary>
        /// <param name="objectPath">The object path to check.</param>
        /// <returns>A valid task.</returns>
        public async Task<bool> IsReadablePathAsync(string objectPath)
        {
            // An empty path counts as readable; a null path makes the condition null, which ??
            // turns into false, so it falls through to TryCreatePath.
            if (objectPath?.IsEmpty() ?? false) { return true; }
            var path = queryFactory.TryCreatePath(objectPath)?.EntityType;
            // A path that does not resolve to an entity type is not restricted by licensing and
            // reports readable.
            if (path is null) { return true; }
            var typeAnnotation = await GetTypeAnnotationAsync(path);
            // NoLicenseCheck alone is enough, since types marked NoCheck are exempt whatever their
            // tier.
            return typeAnnotation.NoLicenseCheck || typeAnnotation.Valid;
        }

        /// <summary>
        /// Gets the product identifiers that are included in license.
        /// </summary>
        /// <returns>An enumeration of identifiers.</returns>
        /// <returns>
        /// A valid task.
        /// </returns>
        public async Task<IEnumerable<string>> GetIncludedProductIdsAsync()
        {
            // Failures while fetching the license state are logged and yield an empty list, so
            // callers never see the exception.
            try
            {
                var info = await GetProductInfoAsync();
                return info?.IncludedProductIds ?? Enumerable.Empty<string>();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get product info", ex);
            }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Gets a value indicating the license is trial.
        /// </summary>
        /// <returns>A valid task</returns>
        public Task<bool> IsTrialAsync() => CheckLicenseTypeAsync(subscriptionType.trial);

        /// <summary>
        /// Gets a value indicating the license is freeware.
        /// </summary>
        /// <returns>A valid task</returns>
        public Task<bool> IsFreewareAsync() => CheckLicenseTypeAsync(subscriptionType.free);

        /// <summary>
        /// Gets a value indicating the license is expired.
        /// </summary>
        /// <returns>A valid task</returns>
        public async Task<bool> IsExpiredAsync()
        {
            // A fetch failure is logged and reported as not expired.
            try
            {
                var info = await GetProductInfoAsync();
                return info?.IsExpired ?? false;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get product info", ex);
            }
            return false;
        }

        /// <summary>
        /// Gets the type of the license.
        /// </summary>
        /// <returns>A valid task</returns>
        public async Task<subscriptionType?> GetTypeAsync()
        {
            // Returns null both when the state cannot be fetched and when the fetched state is
            // null.
            try
            {
                var info = await GetProductInfoAsync();
                return info?.LicenseType;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get product info", ex);
            }

            return null;
        }

        /// <summary>
        /// Resets the product.
        /// </summary>
        /// <returns>A valid task.</returns>
        public Task ResetAsync()
        {
            // Clearing is synchronous, so the returned task is already complete.
            Reset();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks <paramref name="type"/> of the license.
        /// </summary>
        /// <param name="type">The license type</param>
        /// <returns>A valid task</returns>
        private async Task<bool> CheckLicenseTypeAsync(subscriptionType type)
        {
            try
            {
                var info = await GetProductInfoAsync();
                // A null state gives a null LicenseType, and the lifted == against a non-null
                // value returns false.
                return info?.LicenseType == type;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get product info", ex);
            }
            return false;
        }

        /// <summary>
        /// Validates a request.
        /// </summary>
        /// <param name="request">The <see cref="Request"/> to validate.</param>
        /// <returns>A valid task.</returns>
        /// <exception cref="FeatureNotLicensedException">
        /// Thrown if license is not valid for request.
        /// </exception>
        public async Task ValidateRequestAsync(Request request)
        {
            // Fetched first so the trial and product-state checks at the end can use it; a fetch
            // failure propagates to the caller.
            var info = await GetProductInfoAsync();
            var typeAnnotation = await GetTypeAnnotationAsync(request.EntityType);
            // Exempt types return before any other check, including the trial and product-state
            // checks.
            if (typeAnnotation?.NoLicenseCheck ?? false) { return; }
            // A null annotation also fails here, because null is not equal to true.
            if (typeAnnotation?.Valid != true) { throw new FeatureNotLicensedException(); }
            // For a read-only type, stream updates and deletes are rejected outright; other
            // request types, apart from UpdateEntity, pass this block untouched.
            if (typeAnnotation.Readonly)
            {
                if (request.Type is RequestType.UpdateStream or RequestType.DeleteEntity)
                {
                    throw new FeatureNotLicensedException();
                }
                else if (request.Type == RequestType.UpdateEntity)
                {
                    // An UpdateEntity request of another class cannot be inspected for its
                    // properties, so it is rejected.
                    if (request is not UpdateEntityRequest update)
                    {
                        throw new FeatureNotLicensedException();
                    }
                    // The update passes only if the item exists, the tier lists writable elements
                    // and at least one property name in the item is among them. For example, with
                    // writable {Status}, an item carrying {Status, Total} passes, while one
                    // carrying only {Total} throws.
                    if (update.Item is null
                        || typeAnnotation.WritableElements?.Any() != true
                        || !update.Item.GetPropertyNames().Intersect(typeAnnotation.WritableElements).Any())
                    {
                        throw new FeatureNotLicensedException();
                    }
                }
            }
            // Only action requests carry an operation; other requests get a null annotation and
            // skip the operation checks.
            LicenseAnnotation opAnnotation = request is ActionRequest action
                ? await GetOperationAnnotationAsync(action.Operation, request.EntityType)
                : null;
            if (opAnnotation is not null)
            {
                // An operation marked NoCheck or ReadOnlyOperation returns here and skips the
                // trial and product-state checks.
                if (opAnnotation.NoLicenseCheck) { return; }
                // An operation without its own tiers inherits the type's validity; one with tiers
                // must match a licensed tier itself.
                if (!(opAnnotation.Valid || (opAnnotation.IsDefault && typeAnnotation.Valid)))
                {
                    throw new FeatureNotLicensedException();
                }
            }
            // Trial rules apply to trial licenses and also to any license that is not activated.
            if (info.LicenseType == subscriptionType.trial
                || !info.IsActivated)
            {
                // It is enough for either the type or the operation to be marked NotInTrial for
                // the request to be rejected.
                if ((typeAnnotation?.TrialDisabled ?? false) || (opAnnotation?.TrialDisabled ?? false))
                {
                    throw new LicenseException(Licensing_NotAvailableForTrial);
                }
            }
            // The product state is checked last, so a licensed feature still fails when the
            // product as a whole is not in a valid state.
            if (info?.IsValidProductState != true) { throw new UnlicensedRequestException(); }
        }

        /// <summary>
        /// Resets annotations.
        /// </summary>
        public void Reset()
        {
            // Both caches are cleared together because every cached annotation was computed from
            // the cached product state.
            productInfo = null;
            annotations.Clear();
        }

        /// <summary>
        /// Updates type annotations according to license validity.
        /// </summary>
        /// <param name="type">The entity type</param>
        /// <param name="annotations">The effective annotations</param>
        /// <returns>A valid task.</returns>
        public async Task<IEnumerable<effectiveAnnotation>> UpdateTypeAnnotationsAsync(
            IEdmEntityType type,
            IEnumerable<effectiveAnnotation> annotations
            )
        {
            // result starts as the caller's sequence and is replaced by an appended sequence
            // whenever a new annotation has to be created.
            var result = annotations;
            // valid holds the cached license verdict for the type, not a boolean.
            var valid = await GetTypeAnnotationAsync(type);
            // For an unlicensed type, the navigation position term is removed from the type's
            // annotation. When promotion text exists, it is stored in the content body term, and a
            // type annotation is created if the input had none.
            if (valid?.Valid != true)
            {
                var typeAnnotation = annotations?.GetTargetAnnotation(type.FullTypeName());
                typeAnnotation?.Remove(Schema.Contracts.Constants.ShortTerms.NavigationObjectPosition);
                if (!valid.PromotionText.IsEmpty())
                {
                    typeAnnotation ??= GetOrCreateTypeAnnotation(type.FullTypeName());
                    typeAnnotation.Set(Schema.Contracts.Constants.ShortTerms.ContentBody, valid.PromotionText);
                }
            }
            else if (valid?.Readonly == true)
            {
                // A licensed type whose winning tier lists "*" among its read-only elements is
                // marked read-only as a whole.
                GetOrCreateTypeAnnotation(type.FullTypeName()).Set(Schema.Contracts.Constants.ShortTerms.ReadOnly, true);
            }
            // Element targets are built as the type's full name, a slash and the property name,
            // for example NS.Order/Total.
            if (valid?.ReadonlyElements?.Any() == true)
            {
                foreach (var property in valid.ReadonlyElements)
                {
                    GetOrCreateTypeAnnotation(type.FullTypeName() + "/" + property)
                        .Set(Schema.Contracts.Constants.ShortTerms.ReadOnly, true);
                }
            }
            // Writable elements are applied after read-only ones, so a property named in both
            // lists ends with ReadOnly set to false.
            if (valid?.WritableElements?.Any() == true)
            {
                foreach (var property in valid.WritableElements)
                {
                    GetOrCreateTypeAnnotation(type.FullTypeName() + "/" + property)
                        .Set(Schema.Contracts.Constants.ShortTerms.ReadOnly, false);
                }
            }
            // Disabled properties lose their grid, form and navigation position terms; unlike the
            // loops above, no annotation is created when the property has none.
            if (valid?.DisabledElements?.Any() == true)
            {
                foreach (var property in valid.DisabledElements)
                {
                    var disabledProperty = result.GetTargetAnnotation(type.FullTypeName() + "/" + property);
                    if (disabledProperty is not null)
                    {
                        disabledProperty.Remove(Schema.Contracts.Constants.ShortTerms.GridColumnPosition);
                        disabledProperty.Remove(Schema.Contracts.Constants.ShortTerms.PropertiesFormPosition);
                        disabledProperty.Remove(Schema.Contracts.Constants.ShortTerms.NavigationPropertyPosition);
                    }
                }
            }

            // Appending produces a lazy sequence, so it is materialized once here; an input that
            // is already an array is returned as it is.
            return result as effectiveAnnotation[] ?? result.ToArray();

            // Searches the current result, including annotations appended earlier, so a target
            // handled twice is created only once.
            effectiveAnnotation GetOrCreateTypeAnnotation(string target)
            {
                var typeAnnotation = result.GetTargetAnnotation(target);
                if (typeAnnotation is null)
                {
                    typeAnnotation = new effectiveAnnotation() { target = target };
                    AddAnnotation(typeAnnotation);
                }
                return typeAnnotation;
            }

            void AddAnnotation(effectiveAnnotation annotation)
            {
                // A null input sequence is replaced by an empty list before the first append.
                result ??= new List<effectiveAnnotation>();
                result = result.Append(annotation);
            }
        }

        /// <summary>
        /// Updates operation annotations according to license validity.
        /// </summary>
        /// <param name="type">The entity type</param>
        /// <param name="annotations">The operation annotations</param>
        /// <returns>Annotations that are licensed.</returns>
        public async Task<IEnumerable<effectiveAnnotation>> UpdateOperationAnnotationsAsync(
            IEdmEntityType type,
            IEnumerable<effectiveAnnotation> annotations
            )
        {
            // Null or empty input is returned unchanged.
            if (annotations?.Any() ?? false)
            {
                // Created only when something is rejected, so when every operation is licensed the
                // input sequence itself is returned.
                HashSet<effectiveAnnotation> removed = null;
                foreach (var opAnnotation in annotations)
                {
                    // Only operations with a toolbar position above zero are checked; all others
                    // stay in the result.
                    if (opAnnotation.Get(Schema.Contracts.Constants.ShortTerms.ActionToolbarPosition, 0) > 0)
                    {
                        var operationAnnotation = await GetOperationAnnotationAsync(opAnnotation.target, type);
                        var valid = operationAnnotation.Valid;
                        // An operation with no tiers of its own follows its type: a read-only type
                        // makes it invalid, and a licensed type makes it valid even when the
                        // default inclusion check said otherwise.
                        if (operationAnnotation.IsDefault)
                        {
                            var typeAnnotation = await GetTypeAnnotationAsync(type);
                            if (typeAnnotation.Readonly)
                            {
                                valid = false;
                            }
                            else if (!valid && typeAnnotation.Valid)
                            {
                                valid = true;
                            }
                        }
                        if (!valid)
                        {
                            removed ??= new HashSet<effectiveAnnotation>();
                            removed.Add(opAnnotation);
                        }
                    }
                }
                if (removed?.Any() ?? false)
                {
                    // Except uses default equality and also drops duplicate entries from the
                    // remaining sequence.
                    annotations = annotations.Except(removed).ToArray();
                }
            }

            return annotations;
        }

        /// <summary>
        /// Update navigation objects.
        /// </summary>
        /// <param name="path">The request path.</param>
        /// <param name="navigators">The navigations to update.</param>
        /// <returns>A valid task.</returns>
        public async Task UpdateNavigationAnnotationsAsync(
            IRequestPath path,
            IEnumerable<navigationDescriptor> navigators
            )
        {
            // Navigators are changed in place, so nothing is returned.
            if (navigators?.Any() != true) { return; }
            foreach (var navigator in navigators)
            {
                // A navigator with both orders already zero needs no lookup.
                if (navigator.expandOrder == 0 && navigator.navigationOrder == 0) { continue; }
                var property = schema.GetNavigationProperty(path.EntityType as IEdmStructuredType, navigator.name);
                // Names that do not resolve to a navigation property on the path's entity type are
                // left unchanged.
                if (property is not null)
                {
                    if (!await IsValidNavigatorAsync(property))
                    {
                        // Sets both orders to zero, the same state the loop skips as already
                        // handled.
                        navigator.expandOrder = 0;
                        navigator.navigationOrder = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the annotation for the specified object type.
        /// </summary>
        /// <param name="objectType">The object type</param>
        /// <returns>A valid task.</returns>
        public Task<LicenseAnnotation> CheckTypeAsync(string objectType)
        {
            // A name that is unknown or is not an entity type gets an invalid annotation, built
            // fresh and not cached.
            if (schema.GetStructuredType(objectType) is not IEdmEntityType type)
            {
                return Task.FromResult(new LicenseAnnotation { Valid = false, Target = objectType });
            }
            return GetTypeAnnotationAsync(type);
        }

        /// <summary>
        /// Gets the annotation for the specified object path.
        /// </summary>
        /// <param name="objectPath">The object path</param>
        /// <returns>A valid task.</returns>
        public async Task<LicenseAnnotation> CheckPathAsync(string objectPath)
        {
            var path = queryFactory.TryCreatePath(objectPath);
            // An unresolvable path yields an invalid annotation with a null target.
            if (path is null) { return new LicenseAnnotation { Valid = false, Target = null }; }
            var typeAnnotation = await GetTypeAnnotationAsync(path.EntityType);
            // An explicit type verdict wins whether licensed or not; only a default, unlicensed
            // type falls back to the last navigation property.
            if (typeAnnotation.Valid || !typeAnnotation.IsDefault) { return typeAnnotation; }
            var property = path.LastNavigationProperty();
            if (property is not null)
            {
                var propertyAnnotation = await GetNavigationPropertyAnnotationAsync(property);
                // The property's verdict is used only when it has its own tiers or behaviour;
                // otherwise the default type verdict stands.
                if (!propertyAnnotation.IsDefault) { return propertyAnnotation; }
            }
            return typeAnnotation;
        }

        /// <summary>
        /// Gets a value indicating whether the specified <paramref name="property"/> is valid for navigation.
        /// </summary>
        /// <param name="property">The navigation property to check.</param>
        /// <returns>A valid task with boolean value.</returns>
        private async Task<bool> IsValidNavigatorAsync(IEdmNavigationProperty property)
        {
            // Precedence is: the property's own annotation, then the declaring type when some
            // singleton has exactly that type, then the target entity type, and finally the
            // property's default verdict.
            var propAnnotation = await GetNavigationPropertyAnnotationAsync(property);
            if (!propAnnotation.IsDefault) { return propAnnotation.Valid; }
            if (property.DeclaringType is IEdmEntityType entityType
                && schema.GetSingletons().Any(l => l.Type == entityType))
            {
                var result = await GetTypeAnnotationAsync(entityType);
                if (!result.IsDefault) { return result.Valid; }
            }
            var typeAnnotation = await GetTypeAnnotationAsync(property?.ToEntityType());
            // When neither annotation is explicit, propAnnotation.Valid is the default inclusion
            // result for the product.
            return typeAnnotation.IsDefault ? propAnnotation.Valid : typeAnnotation.Valid;
        }

        /// <summary>
        /// Gets the product information.
        /// </summary>
        /// <returns>A <see cref="ProductLicenseInfo"/> instance.</returns>
        private async Task<ProductLicenseInfo> GetProductInfoAsync()
            => productInfo ??= await licensingService.GetProductStateAsync();

        /// <summary>
        /// Gets the license annotation for operation.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <param name="type">The type to check.</param>
        /// <returns>The license annotation.</returns>
        private Task<LicenseAnnotation> GetOperationAnnotationAsync(
            IEdmOperation operation,
            IEdmEntityType type
            )
        {
            // A null operation gives a null target, and the cache key then reduces to the type's
            // full name, because string concatenation treats null as empty.
            var target = operation is not null
                ? operation.GetAnnotationTarget(null)
                : null;
            return GetOperationAnnotationAsync(target, type);
        }

        /// <summary>
        /// Gets the license annotation for operation.
        /// </summary>
        /// <param name="operationTarget">The operation target.</param>
        /// <param name="type">The type to check.</param>
        /// <returns>The license annotation.</returns>
        private Task<LicenseAnnotation> GetOperationAnnotationAsync(
            string operationTarget,
            IEdmEntityType type
            )
            => GetAnnotationAsync(operationTarget + type.FullTypeName(), async () =>
            {
                // The lookup uses both the operation target and the entity type, and the cache key
                // joins them without a separator.
                var operationAnnotation = annotationService.GetOperationAnnotations(
                    operationTarget,
                    type,
                    licenseAnnotationTerms);
                var result = await GetLicenseAnnotationAsync(operationAnnotation);
                // A ReadOnlyOperation flag exempts the operation from license checks without
                // changing its Valid value; a NoCheck already set is kept.
                if (!result.NoLicenseCheck)
                {
                    result.NoLicenseCheck = operationAnnotation?.Get(
                        Schema.Contracts.Constants.ShortTerms.ReadOnlyOperation,
                        false) ?? false;
                }
                return result;
            });

        /// <summary>
        /// Gets the license annotation for type.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>The license annotation.</returns>
        private Task<LicenseAnnotation> GetTypeAnnotationAsync(IEdmEntityType type)
            => GetAnnotationAsync(type.GetAnnotationTarget(), () =>
            {
                // Computed once per target string until Reset; later calls return the cached
                // instance.
                var typeAnnotation = annotationService.GetTypeAnnotation(type, licenseAnnotationTerms);
                return GetLicenseAnnotationAsync(typeAnnotation);
            });

        /// <summary>
        /// Gets the license annotation for property.
        /// </summary>
        /// <param name="property">The property to check.</param>
        /// <returns>The license annotation.</returns>
        private Task<LicenseAnnotation> GetNavigationPropertyAnnotationAsync(IEdmNavigationProperty property)
            => GetAnnotationAsync(property.GetAnnotationTarget(), () =>
            {
                var propertyAnnotation = annotationService.GetPropertyAnnotation(property, licenseAnnotationTerms);
                return GetLicenseAnnotationAsync(propertyAnnotation);
            });

        /// <summary>
        /// Gets the license annotation.
        /// </summary>
        /// <param name="key">The annotation key.</param>
        /// <param name="getter">A delegate to get the annotation.</param>
        /// <returns>The license annotation.</returns>
        private async Task<LicenseAnnotation> GetAnnotationAsync(
            string key,
            Func<Task<LicenseAnnotation>> getter)
        {
            // Cached null entries are ignored and recomputed.
            if (annotations.TryGetValue(key, out var result) && result is not null)
            {
                return result;
            }
            // The lookup and insert are separate steps: concurrent misses each run the getter,
            // TryAdd keeps whichever result is stored first, and a later caller still returns its
            // own instance.
            result = await getter();
            annotations.TryAdd(key, result);
            return result;
        }

        /// <summary>
        /// Gets the license annotation for type or property.
        /// </summary>
        /// <param name="annotation">The annotation to check.</param>
        /// <returns>The license annotation.</returns>
        private async Task<LicenseAnnotation> GetLicenseAnnotationAsync(effectiveAnnotation annotation)
        {
            // Target is taken from the annotation, so a null annotation gives a null target and
            // falls to the default verdict.
            var result = new LicenseAnnotation { Target = annotation?.target };
            var licenseInfo = await GetProductInfoAsync();
            var tierAnnotation = annotation?.GetAsGraphCollection<licenseTierAnnotationValue>(Schema.Contracts.Constants.ShortTerms.LicensingTiers);
            // Without tier entries the target is default, and its validity depends only on
            // IsDefaultIncluded for the licensed product id.
            if (tierAnnotation?.Any() != true)
            {
                result.IsDefault = true;
                result.Valid = subscriptionService.IsDefaultIncluded(licenseInfo.ProductId);
            }
            else
            {
                result.IsDefault = false;
                // Tiers are tried highest level first, and the first one the license covers wins.
                // For example, tiers (Reports,1) and (Reports,3) against a licensed (Reports,2)
                // skip level 3, because 3 <= 2 fails, and select level 1.
                var licenseTier = tierAnnotation
                    .OrderByDescending(l => l.level)
                    .Where(at => licenseInfo.Tiers.Any(lt => at.feature == lt.feature && at.level <= lt.level))
                    .FirstOrDefault();
                // When no tier matches, Valid stays false and the element lists stay unset.
                if (licenseTier is not null)
                {
                    result.Valid = true;
                    if (licenseTier.readOnlyElements?.Any() == true)
                    {
                        // A "*" entry makes the whole target read-only instead of listing single
                        // elements.
                        if (licenseTier.readOnlyElements.Contains("*"))
                        {
                            result.Readonly = true;
                        }
                        else
                        {
                            result.ReadonlyElements = licenseTier.readOnlyElements;
                        }
                    }
                    // These lists are copied from the winning tier even when it has no read-only
                    // elements.
                    result.WritableElements = licenseTier.writableElements;
                    result.DisabledElements = licenseTier.disabledElements;
                    result.Limitations = licenseTier.limitations;
                }
            }
            var licenseBehaviour = annotation?.Get<IEnumerable<string>>(Schema.Contracts.Constants.ShortTerms.LicensingBehaviour);
            if (licenseBehaviour is not null && licenseBehaviour.Any())
            {
                // Behaviour values are matched case-insensitively, so notintrial and NOTINTRIAL
                // count too.
                result.TrialDisabled = licenseBehaviour.Contains("NotInTrial", StringComparer.OrdinalIgnoreCase);
                result.NoLicenseCheck = licenseBehaviour.Contains("NoCheck", StringComparer.OrdinalIgnoreCase);
                // NoCheck overrides any tier result, forcing the target to be valid and explicit.
                if (result.NoLicenseCheck)
                {
                    result.Valid = true;
                    result.IsDefault = false;
                }
            }
            // Promotion text is read whatever the verdict, but UpdateTypeAnnotationsAsync uses it
            // only for unlicensed types.
            result.PromotionText = annotation?.Get<string>(Schema.Contracts.Constants.ShortTerms.LicensingPromotionText);
            return result;
        }
    }
}
