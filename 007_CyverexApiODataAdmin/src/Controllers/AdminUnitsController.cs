/*
 * Serves admin units over OData, along with their web queries, the queries' preview result sets
 * and the web actions attached to each query. Keyed routes resolve their keys from the top down:
 * GetAdminUnit turns auKey into one admin unit, by Guid id or by case-insensitive name.
 * GetWebQueryByAdminUnit then finds one query inside that unit, trying its name first and then its
 * id. Last, the action is matched by name in the query's WebActions. Routes that include
 * resultSet({searchText}) run PreviewWebQuery with that text, and the context variants require
 * exactly one matching object, whose CyverexObjId is handed to the action executor. Any lookup
 * that matches nothing or more than one item throws ObjectNotFoundException or
 * MultipleObjectsFoundException.
 */
using System;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Controllers;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing;
using System.Linq;
using System.Web.Http;
using AdminContracts = Cyverex.Api.OData.Admin.Contracts;
using System.Collections.Generic;

namespace Cyverex.Api.OData.Admin.Controllers
{
    /// <summary>
    /// Every action requires an authorized caller, and every ODataRoute template below is relative
    /// to the adminUnits prefix.
    /// </summary>
    [Authorize]
    [GraphApiExceptionFilter]
    [ODataRoutePrefix("adminUnits")]
    public class AdminUnitsController : GraphApiController
    {
        /// <summary>
        /// All four collaborators are injected through the constructor and never reassigned, so
        /// each request sees the same provider and executor instances for the controller's
        /// lifetime.
        /// </summary>
        private readonly IAdminUnitProvider adminUnitProvider;
        private readonly IWebQueryProvider webQueryProvider;
        private readonly IWebQueryExecutor webQueryExecutor;
        private readonly IWebActionExecutor webActionExecutor;

        public AdminUnitsController(
            IAdminUnitProvider adminUnitProvider,
            IWebQueryProvider webQueryProvider,
            IWebQueryExecutor webRuleExecutor,
            IWebActionExecutor webActionExecutor)
        {
            this.adminUnitProvider = adminUnitProvider;
            this.webQueryProvider = webQueryProvider;
            // The parameter named webRuleExecutor is the query executor used for every
            // PreviewWebQuery call below.
            this.webQueryExecutor = webRuleExecutor;
            this.webActionExecutor = webActionExecutor;
        }

        // GET /odata/adminUnits
        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<adminUnit> Get()
        {
            // The provider gets the caller's auth info and the request's additional query options,
            // and the queryable it returns is passed straight back for CyverexEnableQuery to page
            // at 10000.
            IQueryable<adminUnit> r = this.adminUnitProvider.Get(this.AuthInfo, this.Request.Get());
            return r;
        }

        // GET /odata/adminUnits('key')
        [HttpGet]
        public IHttpActionResult Get([FromODataUri] string key)
        {
            // The key may be a Guid id or a unit name. GetAdminUnit throws rather than returning
            // null, so Ok always carries a unit.
            adminUnit r = this.GetAdminUnit(key);
            return this.Ok(r);
        }

        // POST /odata/adminUnits
        [HttpPost]
        public IHttpActionResult Post(adminUnit adminUnit)
        {
            // The base controller's parameter check runs before Add, so the provider is only
            // reached once that check has completed.
            this.EnsureParametersAreValid();
            adminUnit r = this.adminUnitProvider.Add(this.AuthInfo, adminUnit);
            return this.Created(r);
        }

        // GET /odata/adminUnits('key')/webQueries
        [HttpGet]
        [ODataRoute("({auKey})/webQueries")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<webQuery> GetWebQueries([FromODataUri] string auKey)
        {
            // Resolving the unit first means a bad unit key fails with the unit's own not-found or
            // ambiguity error before any query lookup happens.
            adminUnit adminUnit = this.GetAdminUnit(auKey);

            // This lists every query of the unit, because wqKey is not part of this route.
            IQueryable<webQuery> r = this.webQueryProvider.GetByAdminUnit(this.AuthInfo, adminUnit, this.Request.Get());
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')
        [ODataRoute("({auKey})/webQueries({wqKey})")]
        [EnableQuery]
        public webQuery GetWebQuery([FromODataUri] string auKey, [FromODataUri] string wqKey)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            // The query key is matched by name first and then by id, within the resolved unit
            // only.
            webQuery r = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')/resultSet
        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<queryResult> GetWebQueryResultSet([FromODataUri] string auKey, [FromODataUri] string wqKey)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());
            // The action list is materialized once and shared by every result row below. If the
            // query has no actions it stays null, and each row then carries null WebActions.
            List<webAction> webActions = webQuery.WebActions?.ToList();

            // A null search text is passed here. The overload below forwards the route's
            // searchText instead. Guid.Parse throws a FormatException if the query's Id is not a
            // Guid string. Each preview row is projected to a new queryResult that keeps only its
            // Id and DynamicProperties and gains the query's action list.
            IQueryable<queryResult> r = this.webQueryExecutor.PreviewWebQuery(
                                            this.AuthInfo,
                                            Guid.Parse(webQuery.Id),
                                            null).Select(_ => new AdminContracts.Model.queryResult()
                                            {
                                                Id = _.Id,
                                                DynamicProperties = _.DynamicProperties,
                                                WebActions = webActions,
                                            }).AsQueryable();
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')/resultSet('searchText')
        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<queryResult> GetWebQueryResultSet([FromODataUri] string auKey, [FromODataUri] string wqKey, [FromODataUri] string searchText)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());
            List<webAction> webActions = webQuery.WebActions?.ToList();

            // Same projection as the search-less overload, but the preview is narrowed by the
            // searchText taken from the route.
            IQueryable<queryResult> r = this.webQueryExecutor.PreviewWebQuery(
                                            this.AuthInfo,
                                            Guid.Parse(webQuery.Id),
                                            searchText).Select(_ => new AdminContracts.Model.queryResult()
                                            {
                                                Id = _.Id,
                                                DynamicProperties = _.DynamicProperties,
                                                WebActions = webActions,
                                            }).AsQueryable();
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')/webActions
        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions")]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<webAction> GetWebActions([FromODataUri] string auKey, [FromODataUri] string wqKey, [FromODataUri] string searchText = null)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());

            // This applies only on the resultSet route, because the plain webActions route leaves
            // searchText null, and whitespace-only text counts as absent. The actions are listed
            // only if the search matches at least one object. For example, a search matching
            // nothing yields an empty list even when the query defines actions.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                bool resultSetContainsText = this.webQueryExecutor.PreviewWebQuery(
                        this.AuthInfo,
                        Guid.Parse(webQuery.Id),
                        searchText).Any();

                if (!resultSetContainsText)
                {
                    IQueryable<webAction> x = Enumerable.Empty<webAction>().AsQueryable();
                    return x;
                }
            }

            // A query with no WebActions yields an empty queryable instead of null, so the OData
            // layer can still page and filter it.
            IQueryable<webAction> r = webQuery.WebActions ?? Enumerable.Empty<webAction>().AsQueryable();
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')/webActions('key')
        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions({webActionKey})")]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions({webActionKey})")]
        [CyverexEnableQuery(PageSize = 10000)]
        public webAction GetWebAction([FromODataUri] string auKey, [FromODataUri] string wqKey, [FromODataUri] string webActionKey, [FromODataUri] string searchText = null)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());

            // The null-actions check comes before the search check, so a query without actions
            // returns null without running the preview at all.
            if (webQuery.WebActions == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                bool resultSetContainsText = this.webQueryExecutor.PreviewWebQuery(
                        this.AuthInfo,
                        Guid.Parse(webQuery.Id),
                        searchText).Any();

                if (!resultSetContainsText)
                {
                    return null;
                }
            }

            // Names are compared ordinally and ignore case. For example, actions named "Reset" and
            // "reset" both match the key "RESET", and that raises MultipleObjectsFoundException
            // below.
            var webActions = webQuery.WebActions.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, webActionKey)).ToList();

            if (webActions == null || webActions.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            if (webActions.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            webAction r = webActions.First();
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')/webActions('key')/getProperties
        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions({webActionKey})/getProperties")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<resultItem> GetWebActionResultSet([FromODataUri] string auKey, [FromODataUri] string wqKey, [FromODataUri] string webActionKey)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());

            // Unlike GetWebAction, a query without actions gives an empty result here rather than
            // null. A named action on a query that does have actions must still match exactly
            // once.
            if (webQuery.WebActions == null)
            {
                IQueryable<resultItem> x = Enumerable.Empty<resultItem>().AsQueryable();
                return x;
            }

            var webActions = webQuery.WebActions.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, webActionKey)).ToList();

            if (webActions == null || webActions.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            if (webActions.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            webAction webAction = webActions.First();

            // No object id is passed in the fourth argument, unlike GetContextWebActionResultSet.
            // The properties therefore come from the action and query alone, with an empty
            // dictionary as the last argument.
            IQueryable<resultItem> r = this.webActionExecutor.GetAdditionalProperties(
                                            this.AuthInfo,
                                            Guid.Parse(webAction.Id),
                                            Guid.Parse(webQuery.Id),
                                            null,
                                            null,
                                            new Dictionary<string, string>());
            return r;
        }

        // Execute command on a single object instance
        // POST /odata/adminUnits('key')/webQueries('key')/webActions('key')/execute
        [HttpPost]
        [ODataRoute("({auKey})/webQueries({wqKey})/webActions({webActionKey})/execute")]
        public webActionResult PostWebAction(
            [FromODataUri] string auKey,
            [FromODataUri] string wqKey,
            [FromODataUri] string webActionKey,
            [FromBody] resultItem cyverexAdminItem)
        {
            // The parameter check runs before any lookup, so an invalid body is checked before the
            // unit, query or action keys are resolved.
            this.EnsureParametersAreValid();
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());

            // With no actions on the query the method returns null instead of throwing. A named
            // key on a query that does have actions must still match exactly one.
            if (webQuery.WebActions == null)
            {
                return null;
            }

            var webActions = webQuery.WebActions.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, webActionKey)).ToList();

            if (webActions == null || webActions.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            if (webActions.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            webAction webAction = webActions.First();

            // The command runs against the query with a null object id, and the request body item
            // is passed through unchanged.
            webActionResult r = this.webActionExecutor.ExecuteCommand(
                                    this.AuthInfo,
                                    Guid.Parse(webAction.Id),
                                    Guid.Parse(webQuery.Id),
                                    null,
                                    cyverexAdminItem);
            return r;
        }

        // GET /odata/adminUnits('key')/webQueries('key')/resultSet({searchText})/webActions('key')/getProperties
        [HttpGet]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions({webActionKey})/getProperties")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<resultItem> GetContextWebActionResultSet([FromODataUri] string auKey, [FromODataUri] string wqKey, [FromODataUri] string searchText, [FromODataUri] string webActionKey)
        {
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());

            // The preview may return null, and the null-conditional turns that into a null list,
            // which the next check reports as not found.
            List<queryResult> selectedObjects = this.webQueryExecutor.PreviewWebQuery(
                                            this.AuthInfo,
                                            Guid.Parse(webQuery.Id),
                                            searchText)?.ToList();

            // The search text must identify exactly one object. Zero matches and two or more both
            // throw, keyed by the search text. This runs before the actions check, so a search
            // miss throws even when the query has no actions.
            if (selectedObjects == null || selectedObjects.Count == 0)
            {
                throw new ObjectNotFoundException(searchText);
            }

            if (selectedObjects.Count > 1)
            {
                throw new MultipleObjectsFoundException(searchText);
            }

            // This is reached only after exactly one object matched, so an empty result here means
            // the query has no actions, not that the search failed.
            if (webQuery.WebActions == null)
            {
                IQueryable<resultItem> x = Enumerable.Empty<resultItem>().AsQueryable();
                return x;
            }

            // The same exact-one, case-insensitive name rule as the object-less routes decides
            // which action is used.
            var webActions = webQuery.WebActions.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, webActionKey)).ToList();

            if (webActions == null || webActions.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            if (webActions.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            webAction webAction = webActions.First();

            // Unlike the object-less variant, this passes the single matched object's
            // CyverexObjId, so the properties can depend on that object.
            IQueryable<resultItem> r = this.webActionExecutor.GetAdditionalProperties(
                                            this.AuthInfo,
                                            Guid.Parse(webAction.Id),
                                            Guid.Parse(webQuery.Id),
                                            selectedObjects[0].CyverexObjId,
                                            null,
                                            new Dictionary<string, string>());
            return r;
        }

        // Execute command on a single object instance
        // POST /odata/adminUnits('key')/webQueries('key')/resultSet({searchText})/webActions('key')/execute
        [HttpPost]
        [HttpPatch]
        [ODataRoute("({auKey})/webQueries({wqKey})/resultSet({searchText})/webActions({webActionKey})/execute")]
        public webActionResult PostContextWebAction(
            [FromODataUri] string auKey,
            [FromODataUri] string wqKey,
            [FromODataUri] string searchText,
            [FromODataUri] string webActionKey,
            [FromBody] resultItem cyverexAdminItem)
        {
            // This route accepts both POST and PATCH. The parameter check runs first, as in
            // PostWebAction.
            this.EnsureParametersAreValid();
            adminUnit adminUnit = this.GetAdminUnit(auKey);
            webQuery webQuery = this.GetWebQueryByAdminUnit(adminUnit, wqKey, this.Request.Get());

            // Same single-object rule as the properties route. The matched object's CyverexObjId
            // becomes the target of the command.
            List<queryResult> selectedObjects = this.webQueryExecutor.PreviewWebQuery(
                                            this.AuthInfo,
                                            Guid.Parse(webQuery.Id),
                                            searchText)?.ToList();

            if (selectedObjects == null || selectedObjects.Count == 0)
            {
                throw new ObjectNotFoundException(searchText);
            }

            if (selectedObjects.Count > 1)
            {
                throw new MultipleObjectsFoundException(searchText);
            }

            // The null return happens only after the single-object check has passed. A query
            // without actions therefore still throws if the search matched zero or several
            // objects.
            if (webQuery.WebActions == null)
            {
                return null;
            }

            var webActions = webQuery.WebActions.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, webActionKey)).ToList();

            if (webActions == null || webActions.Count == 0)
            {
                throw new ObjectNotFoundException(webActionKey);
            }

            if (webActions.Count > 1)
            {
                throw new MultipleObjectsFoundException(webActionKey);
            }

            webAction webAction = webActions.First();

            webActionResult r = this.webActionExecutor.ExecuteCommand(
                                    this.AuthInfo,
                                    Guid.Parse(webAction.Id),
                                    Guid.Parse(webQuery.Id),
                                    selectedObjects[0].CyverexObjId,
                                    cyverexAdminItem);
            return r;
        }

        /// <summary>
        /// Resolves a unit key into exactly one admin unit, or throws. It never returns null.
        /// </summary>
        private adminUnit GetAdminUnit(string auKey)
        {
            adminUnit result = null;

            // A key that parses as a Guid goes to GetById as the original string, and the parsed
            // value is not used further. Any other key is treated as a name.
            if (Guid.TryParse(auKey, out Guid adminUnitId))
            {
                result = this.adminUnitProvider.GetById(this.AuthInfo, auKey, this.Request.Get());
            }
            else
            {
                // Get by adminUnit name
                List<adminUnit> adminUnits = this.adminUnitProvider.Get(this.AuthInfo, this.Request.Get())
                    ?.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, auKey)).ToList();

                if (adminUnits == null || adminUnits.Count == 0)
                {
                    throw new ObjectNotFoundException(auKey);
                }

                if (adminUnits.Count > 1)
                {
                    throw new MultipleObjectsFoundException(auKey);
                }

                result = adminUnits[0];
            }

            // This covers GetById finding nothing for a well-formed Guid, so both lookup paths
            // report a missing unit the same way.
            if (result == null)
            {
                throw new ObjectNotFoundException(auKey);
            }

            return result;
        }

        /// <summary>
        /// Finds one query in the given unit. A match by name takes priority, so a key equal to one
        /// query's name and another query's Id resolves to the named one.
        /// </summary>
        private webQuery GetWebQueryByAdminUnit(adminUnit adminUnit, string wqKey, IAdditionalRequestQueryOptions requestOptions)
        {
            // The caller's request options go to the provider, and the same unit-scoped queryable
            // serves both the name pass and the id pass.
            IQueryable<AdminContracts.Model.webQuery> webQueryProvider = this.webQueryProvider.GetByAdminUnit(this.AuthInfo, adminUnit, requestOptions);

            List<AdminContracts.Model.webQuery> webQuery = webQueryProvider.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Name, wqKey)).ToList();

            if (webQuery.Count > 1)
            {
                throw new MultipleObjectsFoundException(wqKey);
            }
            else if (webQuery.Count == 0)
            {
                // The fallback compares Id as a string ignoring case, so a Guid written in upper
                // or lower case finds the same query.
                webQuery = webQueryProvider.Where(_ => StringComparer.OrdinalIgnoreCase.Equals(_.Id, wqKey)).ToList();

                if (webQuery.Count > 1)
                {
                    throw new MultipleObjectsFoundException(wqKey);
                }
                else if (webQuery.Count == 0)
                {
                    throw new ObjectNotFoundException(wqKey);
                }
            }

            // At this point exactly one query has matched, by name or by id, so First cannot fail.
            return webQuery.First();
        }
    }
}
