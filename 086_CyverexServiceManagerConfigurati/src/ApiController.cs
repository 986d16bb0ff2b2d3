/*
 * Serves an OData endpoint where each action reads the parsed OData path from the request feature,
 * logs it, and builds query options from the path's EDM type where needed. It then hands the work
 * to the injected request proxy and turns the result into an HTTP response. The private helpers
 * share the request's OData feature as state. The select-clause helpers write the
 * SelectExpandClause that later shapes serialized output, and HandleCollectionResult copies the
 * paging link and total count onto it. Write actions check the bound body and model state first
 * and answer 400 through HandleModelError. Several property, link and navigation operations answer
 * 501.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Configuration.Routing.Extensions;
using Cyverex.ServiceManager.Configuration.Routing.Helpers;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.Service.Contracts;

using EnsureThat;

using log4net;

using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Interfaces;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

using Cyverex.ServiceManager.Provider.Contracts.Requests;


namespace Cyverex.ServiceManager.Configuration.Routing
{
    /// <summary>
    /// Responses are marked uncacheable (zero duration, no store), callers must authenticate with
    /// the Bearer scheme, and AppStateFilter is resolved from dependency injection and runs around
    /// every action.
    /// </summary>
    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [ServiceFilter(typeof(AppStateFilter))]
    public sealed class ApiController : ODataController
    {

        private readonly ILog logger;
        /// <summary>
        /// All reads, writes, links and operations are delegated to this proxy; the controller
        /// itself only shapes requests and responses.
        /// </summary>
        private readonly IRequestProxy requestProxy;
        /// <summary>
        /// Used only to rebuild select clauses in SetQuerySelectClause and SetActionSelectClause.
        /// </summary>
        private readonly IQueryFactory queryFactory;

        /// <summary>
        /// EnsureArg throws when requestProxy or logger is null; queryFactory is stored as given.
        /// </summary>
        public ApiController(IRequestProxy requestProxy, IQueryFactory queryFactory, ILog logger)
        {
            EnsureArg.IsNotNull(requestProxy, nameof(requestProxy));
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;
            this.requestProxy = requestProxy;
            this.queryFactory = queryFactory;
        }


        /// <summary>
        /// Query options are typed by the path's own EDM type, and the proxy's singleton comes back
        /// with 200.
        /// </summary>
        public async Task<IActionResult> GetSingletonAsync()
        {

            var path = Request.ODataFeature().Path;
            logger.Info($"API: GetSingleton {path}");

            var options = Request.GetQueryOptions(path, path.EdmType);
            var result = await requestProxy.GetSingletonAsync(options);
            return Ok(result);
        }

   
        /// <summary>
        /// Singleton actions get no query options (null); HandleActionResult picks 204, a file or
        /// 200 from what the proxy returns.
        /// </summary>
        public async Task<IActionResult> ExecuteSingletonActionAsync(ODataActionParameters parameters)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: ExecuteSingletonAction {path}");
            object result = await requestProxy.ExecuteActionAsync(path, parameters, null);
            return HandleActionResult(result);
        }

        /// <summary>
        /// Resolves the navigation property from the path, then splits on whether it is
        /// collection-valued, because the query context needs the element type for collections and
        /// the property's type otherwise.
        /// </summary>
        public async Task<IActionResult> GetNavigationAsync(string key)
        {            
            var feature = Request.ODataFeature();
            var path = feature.Path;
            logger.Info($"API: GetNavigation {path}");

            var pathSegment = path.Segments.Last();

            // This might be a $count call or a $type call
            var segment = pathSegment as NavigationPropertySegment;
            if (segment == null)
            {
                // For a path like Orders(1)/Items/$count the last segment is a CountSegment, so
                // the segment before it (Items) is taken as the navigation property; the same
                // applies to a trailing type cast.
                segment = pathSegment is CountSegment || pathSegment is TypeSegment ? path.Segments[path.Segments.Count - 2] as NavigationPropertySegment : null;
            }

            if (segment == null)
            {
                // Any other trailing segment, or a non-navigation segment before $count or a cast,
                // gets 400.
                return BadRequest();
            }
            
            if (EdmTypeSemantics.IsCollection(segment.NavigationProperty.Type))
            {
                // For a collection of Item, the element type Item is the type the query options
                // are validated against.
                var elementType = EdmTypeSemantics.AsCollection(segment.NavigationProperty.Type).ElementType().Definition;
                 
                var options = new ODataQueryOptions(new ODataQueryContext(Request.GetModel(), elementType, path), Request);
                                    
                SetQuerySelectClause(feature, options);

                // Collection results pass through HandleCollectionResult so paging and count land
                // on the feature before serialization.
                var collectionResult =  await requestProxy.QueryNavigationAsync(options);
                return Ok(HandleCollectionResult(collectionResult, feature));
            }
            else
            {
                var options = new ODataQueryOptions(new ODataQueryContext(Request.GetModel(), segment.EdmType, path), Request);

                SetQuerySelectClause(feature, options);
                                
                var entityResult = await requestProxy.GetNavigationAsync(options);
                return Ok(entityResult);
            }
        }
        
        /// <summary>
        /// Answers 501 without logging the path.
        /// </summary>
        public Task<IActionResult> PatchNavigationAsync(string key)
        {
            return Task.FromResult(NotImplemented() as IActionResult);
        }

        /// <summary>
        /// Validates the body like the other write actions, then passes the full navigation path
        /// and entity to the proxy's CreateAsync.
        /// </summary>
        public async Task<IActionResult> PutNavigationAsync(string key, [FromBody] EdmEntityObject entity)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: PutNavigation {feature.Path}");


            // entity is null when the body is missing or could not be bound, and ModelState holds
            // any binding or validation errors; both cases go to HandleModelError.
            if (entity == null || !ModelState.IsValid)
            {
                return HandleModelError();
            }

            var result = await requestProxy.CreateAsync(feature.Path, entity);

            return Ok(result);
        }

        public async Task<IActionResult> PostNavigationAsync(string key, [FromBody] EdmEntityObject entity)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: PostNavigation {feature.Path}");

            if (entity == null || !ModelState.IsValid)
            {
                return HandleModelError();
            }

            var result = await requestProxy.CreateAsync(feature.Path, entity);

            return Ok(result);
        }

        /// <summary>
        /// Returns the collection itself instead of an IActionResult, so the OData formatter
        /// serializes it together with the NextLink and TotalCount set on the feature.
        /// </summary>
        public async Task<IEnumerable<IEdmEntityObject>> GetEntitiesAsync()
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: GetEntities {feature.Path}");

            // The cast throws InvalidCastException if the path's type is not a collection type.
            var collectionType = (IEdmCollectionType)feature.Path.EdmType;
            var options = Request.GetQueryOptions(feature.Path, collectionType.ElementType.AsEntity().Definition);

            SetQuerySelectClause(feature, options);
         
            var result = await requestProxy.QueryAsync(options);
            return HandleCollectionResult(result, feature);
        }

        /// <summary>
        /// Creates an entity in the collection addressed by the path; the proxy's result is
        /// returned with 200.
        /// </summary>
        public async Task<IActionResult> PostEntitiesAsync([FromBody] EdmEntityObject entity)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: PostEntities {feature.Path}");

            if (entity == null || !ModelState.IsValid)
            {
                return HandleModelError();
            }

            var result = await requestProxy.CreateAsync(feature.Path, entity);

            return Ok(result);
        }

        /// <summary>
        /// Returns the proxy's entity directly for the formatter to serialize, with the select
        /// clause already placed on the feature.
        /// </summary>
        public async Task<IEdmEntityObject> GetEntityAsync(string key)
        {
            
            var feature = Request.ODataFeature();
            logger.Info($"API: GetEntity {feature.Path}");

            var options = Request.GetQueryOptions(feature.Path, feature.Path.EdmType);
            SetQuerySelectClause(feature, options);

            var result = await requestProxy.GetAsync(options);
            return result;
        }

        /// <summary>
        /// Deletes whatever the path addresses and answers 204 with no body.
        /// </summary>
        public async Task<IActionResult> DeleteEntityAsync(string key)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: DeleteEntity {feature.Path}");
            await requestProxy.DeleteAsync(feature.Path);
            return NoContent();
        }

        public async Task<IActionResult> PutEntityAsync(string key, [FromBody] EdmEntityObject entity)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: PutEntity {path}");


            if (entity == null || !ModelState.IsValid)
            {
                return HandleModelError();
            }

            // The third argument is false here and true in PatchEntityAsync, which is the only
            // difference between the two handlers.
            var result = await requestProxy.UpdateAsync(path, entity, false);

            return Ok(result);
        }

        public async Task<IActionResult> PatchEntityAsync(string key, [FromBody] EdmEntityObject entity)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: PatchEntity {feature.Path.Path}");

            if (entity == null || !ModelState.IsValid)
            {
                return HandleModelError();
            }

            var result = await requestProxy.UpdateAsync(feature.Path, entity, true);

            return Ok(result);
        }

        /// <summary>
        /// Reads one structural property by asking the proxy for the owning entity's path plus the
        /// property name.
        /// </summary>
        public async Task<IActionResult> GetPropertyAsync(string key, string property)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: GetProperty {feature.Path} Name: {property}");

            var options = Request.GetQueryOptions(feature.Path, feature.Path.EdmType);
            
            // The path must end in a property segment; otherwise the actual segment type is logged
            // and BadRequestException is thrown.
            var segment = feature.Path.Segments.LastOrDefault() as PropertySegment;
            if (segment == null)
            {   
                logger.Warn($"API: GetProperty last segment is {feature.Path.Segments.LastOrDefault()?.GetType()}");
                throw new BadRequestException();
            }

            // The options built above are used here only to set the select clause; they are not
            // passed to the proxy.
            SetQuerySelectClause(feature, options);
            // Drops the property segment, so Orders(1)/Name becomes Orders(1) and "Name" is passed
            // separately.
            var path = new Microsoft.AspNet.OData.Routing.ODataPath(feature.Path.Segments.SkipLast(1));
            var result = await requestProxy.GetPropertyAsync(path, segment.Property?.Name);

            return HandleActionResult(result);
        }

        /// <summary>
        /// Logs the path and answers 501.
        /// </summary>
        public Task<IActionResult> PatchPropertyAsync(string key, string property)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: PatchProperty {path}");
            return Task.FromResult(NotImplemented() as IActionResult);
        }

        public Task<IActionResult> PutPropertyAsync(string key, string property)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: PutProperty {path}");
            return Task.FromResult(NotImplemented() as IActionResult);
        }

        public Task<IActionResult> PostPropertyAsync(string key, string property)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: PostProperty {path}");
            return Task.FromResult(NotImplemented() as IActionResult);
        }

        public Task<IActionResult> DeletePropertyAsync(string key, string property)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: DeleteProperty {path}");
            return Task.FromResult(NotImplemented() as IActionResult);
        }

        /// <summary>
        /// The link target comes in the body as a URI and is converted to an OData path against
        /// this request before being passed with the source path.
        /// </summary>
        public async Task<IActionResult> CreateLinkAsync(string key, [FromBody] Uri uri)
        {
            var feature = Request.ODataFeature();
            logger.InfoFormat("API: Linking {0} to entity {1} OPath: {2}", uri?.OriginalString, key, feature.Path);

            // A missing or unbindable URI is logged and answered with 400.
            if (uri == null)
            {
                logger.Warn("uri is null");
                return BadRequest();
            }

            await requestProxy.CreateLinkAsync(feature.Path, ODataLinkHelper.GetOdataPath(Request, uri));
            return NoContent();
        }

        /// <summary>
        /// Answers 501 without logging.
        /// </summary>
        public Task<IActionResult> GetLinkAsync(string key, [FromBody] Uri uri)
        {
            return Task.FromResult(NotImplemented() as IActionResult);
        }

        /// <summary>
        /// The target comes from the $id query option; when it is absent, null is passed to the
        /// proxy in place of a target path.
        /// </summary>
        public async Task<IActionResult> DeleteLinkAsync(string key, [FromQuery(Name = "$id")] Uri id)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: Removing a link {id?.OriginalString} from {feature.Path}");

            await requestProxy.DeleteLinkAsync(feature.Path, id == null ? null : ODataLinkHelper.GetOdataPath(Request, id));
            return NoContent();
        }

        public async Task<IActionResult> ExecuteEntityActionAsync(string key, ODataActionParameters parameters)
        {
            var feature = Request.ODataFeature();
            var path = feature.Path;
            logger.Info($"API: ExecuteEntityAction {path}");
            // Throws when the path's last segment is not an operation segment, before the proxy is
            // called.
            EnsureArg.IsNotNull(path.Path.LastSegment as OperationSegment);
            object result = await requestProxy.ExecuteActionAsync(path, parameters, null);
            // The select clause is set after execution because it is derived from the returned
            // entity's "objectPath" property.
            SetActionSelectClause(feature, result);
            return HandleActionResult(result);
        }

        public async Task<IActionResult> ExecuteCollectionActionAsync(ODataActionParameters parameters)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: ExecuteCollectionAction {feature.Path}");
            object result = await requestProxy.ExecuteActionAsync(feature.Path, parameters, null);
            SetActionSelectClause(feature, result);
            return HandleActionResult(result);
        }

        /// <summary>
        /// Unlike the other operation handlers, functions receive query options built from the
        /// request.
        /// </summary>
        public async Task<IActionResult> ExecuteEntityFunctionAsync(string key, ODataActionParameters parameters)
        {
            var path = Request.ODataFeature().Path;
            logger.Info($"API: ExecuteEntityFunction {path}");
            IEdmCollectionType collectionType = path.EdmType as IEdmCollectionType;

            // For a function returning a collection of entities, the element entity type is used;
            // otherwise the path's own type, such as a single entity or primitive.
            var options = Request.GetQueryOptions(path, collectionType?.ElementType.AsEntity().Definition ?? path.EdmType);

            object result = await requestProxy.ExecuteActionAsync(path, parameters, options);
            return HandleActionResult(result);
        }

        /// <summary>
        /// Gets no query options and sets no select clause; only the result mapping is applied.
        /// </summary>
        public async Task<IActionResult> ExecuteCollectionFunctionAsync(ODataActionParameters parameters)
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: ExecuteCollectionFunction {feature.Path}");
            object result = await requestProxy.ExecuteActionAsync(feature.Path, parameters, null);
            return HandleActionResult(result);
        }

        public async Task<IActionResult> GetEntityStreamAsync()
        {
            var feature = Request.ODataFeature();

            var options = Request.GetQueryOptions(feature.Path, feature.Path.EdmType);
         
            MediaStream content = await requestProxy.GetStreamAsync(options);
                  
            // Falls back to "application/octet-stream" when the stream has no content type; the
            // final true enables HTTP range processing.
            return File(content.Content, content.Info.ContentType ?? "application/octet-stream", content.Info.Name, true);
        }

        /// <summary>
        /// Counts the entities of the last collection-typed segment in the path and returns the
        /// number as plain text.
        /// </summary>
        public async Task<IActionResult> CountAsync()
        {
            var feature = Request.ODataFeature();
            logger.Info($"API: Count {feature.Path}");

            // For Orders/$count this finds the Orders segment, whose collection type supplies the
            // element type for the query options.
            var collectionType =
                feature.Path.Segments.LastOrDefault(c => c.EdmType is IEdmCollectionType)?.EdmType as
                    IEdmCollectionType;

            if (collectionType == null)
            {
                logger.Error($"API: Failed to process count request. Path: {feature.Path}");
                // A path without any collection-typed segment is logged and rejected with
                // BadRequestException.
                throw new Common.Contracts.Exceptions.BadRequestException();
            }           
            var options = Request.GetQueryOptions(feature.Path, collectionType.ElementType.Definition);
            SetQuerySelectClause(feature, options);

            var result = await requestProxy.CountAsync(options);
            return Content(result.ToString());
        }

        /// <summary>
        /// Answers 501 for any request routed here.
        /// </summary>
        public IActionResult HandleUnmappedRequest()
        {
            return NotImplemented();
        }

        private StatusCodeResult NotImplemented()
        {
            return StatusCode((int)HttpStatusCode.NotImplemented);
        }
    
        /// <summary>
        /// Applies only when the request produced no select clause; an EdmEntityObject result
        /// carrying a string "objectPath" property gets a clause built from that path and the
        /// entity's changed property names, and any other result leaves the feature untouched.
        /// </summary>
        private void SetActionSelectClause(IODataFeature feature, object actionResult)
        {
            if (feature.SelectExpandClause == null)
            {
                var actionResultEntity = actionResult as EdmEntityObject;
                if (actionResultEntity != null && actionResultEntity.TryGetPropValue("objectPath", out var objectPath))
                {
                    if (objectPath is string path)
                    {
                        feature.SelectExpandClause = queryFactory.CreateSelectClause(path, actionResultEntity.GetChangedPropertyNames());
                    }
                }
            }
        }
        /// <summary>
        /// Always copies the parsed select/expand clause (possibly null) onto the feature, then
        /// replaces it with a factory-built clause only when a raw $select is present and its
        /// parsed items include a navigation property segment.
        /// </summary>
        private void SetQuerySelectClause(IODataFeature feature, ODataQueryOptions opts)
        {            
            feature.SelectExpandClause = opts.SelectExpand?.SelectExpandClause;
            
            if (string.IsNullOrEmpty(opts.RawValues?.Select))
            {
                return;
            }
            
            var selectClause = opts.SelectExpand?.SelectExpandClause;
            if (selectClause == null || !selectClause.SelectedItems.Any())
            {
                return;
            }         

            if (selectClause.SelectedItems.OfType<PathSelectItem>().SelectMany(item => item.SelectedPath.OfType<NavigationPropertySegment>()).Any())
            {                
                // The raw $select is split on commas with empty entries removed, so "Name,,Id"
                // yields ["Name","Id"], and is passed with the request path string.
                feature.SelectExpandClause = queryFactory.CreateSelectClause(feature.Path.ToString(), opts.RawValues?.Select.Split(",", StringSplitOptions.RemoveEmptyEntries));
            } 
        }

        /// <summary>
        /// Logs every model-state error and, when possible, the raw body, then always returns 400
        /// carrying the ModelState.
        /// </summary>
        private IActionResult HandleModelError()
        {
            if (ModelState?.Values != null)
            {
                foreach (var error in ModelState.Values.Where(v => v.Errors != null).SelectMany(v => v.Errors)) 
                {
                    this.logger.Error($"API: Invalid request: {error.ErrorMessage} {error.Exception}");
                }

                try
                {
                    if (Request.Body.CanSeek) 
                    {
                        // Model binding has already read the body, so the stream is rewound before
                        // reading it again; non-seekable bodies are not logged.
                        Request.Body.Position = 0;
                        string body = new System.IO.StreamReader(Request.Body).ReadToEnd();
                        logger.Debug("API: Failed request body: " + body);
                    }
                }
                catch(Exception ex) 
                {
                    // A failure while reading the body is logged at Debug and swallowed, so the
                    // 400 response is still returned.
                    logger.Debug("API: Failed to read request stream: " + ex.Message);
                }
            }
            return BadRequest(ModelState);
        }

        /// <summary>
        /// Maps an operation result to a response: null gives 204, a MediaStream gives a file
        /// (octet-stream when untyped, with range support), and anything else gives 200 with the
        /// object.
        /// </summary>
        private IActionResult HandleActionResult(object odataActionTesult)
        {
            if (odataActionTesult == null)
            {
                return NoContent();
            }

            if (odataActionTesult is MediaStream)
            {
                MediaStream content = odataActionTesult as MediaStream;
                return File(content.Content, content.Info.ContentType ?? "application/octet-stream",  content.Info.Name, true);
            }

            return Ok(odataActionTesult);
        }

        /// <summary>
        /// Copies paging data from the proxy's result onto the OData feature and returns only the
        /// values.
        /// </summary>
        private IEnumerable<IEdmEntityObject> HandleCollectionResult(EdmEntityObjectCollectionProxy collectionProxy, IODataFeature feature)
        {           
            // Update next page link if we got one
            if (collectionProxy.NextLink != null)
            {
                // An absolute next link is used as is; anything else is treated as a query string.
                // A link of "$skiptoken=abc" replaces the query of the link produced by
                // GetNextPageLink(0).
                if (Uri.IsWellFormedUriString(collectionProxy.NextLink, UriKind.Absolute))
                {
                    feature.NextLink = new Uri(collectionProxy.NextLink);
                }
                else
                {
                    var uriBuilder = new UriBuilder(Request.GetNextPageLink(0));
                    uriBuilder.Query = collectionProxy.NextLink;
                    feature.NextLink = uriBuilder.Uri;
                }           
            }
         
            // TotalCount is set only when the proxy supplied a count, which leaves the feature's
            // existing value otherwise.
            if (collectionProxy.Count != null)
            {
                feature.TotalCount = collectionProxy.Count;
            }
                       
            // Return explicit result
            return collectionProxy.Values;
        }
    }
}
