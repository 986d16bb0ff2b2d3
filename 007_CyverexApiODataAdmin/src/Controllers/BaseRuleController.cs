/*
 * Generic OData base for rule controllers: a subclass picks an entity type derived from
 * baseRuleType and a provider implementing IAdminObjectProvider for it. The provider is stored
 * once and every action uses it. Get lists entities with paging of up to 10000. Get(key) resolves
 * one entity by GUID or by a unique name. Post validates the body and adds the entity, and Delete
 * accepts only GUID keys. Every provider call passes the caller's AuthInfo, and the read calls
 * also pass extra options taken from the request. Not-found and multiple-match cases are thrown as
 * exceptions, and the class-level GraphApiExceptionFilter turns them into responses.
 */
using System;
using System.Linq;
using System.Web.Http;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Controllers;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [GraphApiExceptionFilter]
    [Authorize]
    public abstract class BaseRuleController<TEntity, TEntityProvider> : GraphApiController
        where TEntity : baseRuleType
        where TEntityProvider : IAdminObjectProvider<TEntity>
    {
        /// <summary>
        /// Protected so subclasses such as AutomationRulesController can call provider-specific
        /// methods like RunRule.
        /// </summary>
        protected readonly TEntityProvider provider;

        public BaseRuleController(TEntityProvider provider)
        {
            this.provider = provider;
        }

        [HttpGet]
        [CyverexEnableQuery(PageSize = 10000)]
        public virtual IQueryable<TEntity> Get(ODataQueryOptions queryOptions)
        {
            return provider.Get(AuthInfo, ExtractAdditionalRequestQueryOptions.Get(this.Request));
        }

        [HttpGet]
        [EnableQuery]
        public virtual TEntity Get([FromODataUri] string key)
        {
            TEntity dbObject = null;

            // A key like "rule1" fails to parse and is looked up by name. A GUID string is looked
            // up by id.
            if (!Guid.TryParse(key, out var id))
            {
                var dbObjects =
                    provider.GetByName(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(this.Request));

                // Duplicate names make the key ambiguous, so the request fails instead of
                // returning an arbitrary match.
                if (dbObjects.Count() > 1)
                    throw new MultipleObjectsFoundException(key);

                dbObject = dbObjects.FirstOrDefault();
            }
            else
            {
                dbObject = provider.GetById(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(this.Request));
            }

            // This covers both an unmatched name and an unknown id.
            if (dbObject == null)
                throw new ObjectNotFoundException(key);

            return dbObject;
        }

        [HttpPost]
        public virtual IHttpActionResult Post(TEntity rule)
        {
            // An invalid body returns 400 with the validation errors, and nothing is added.
            if (!ModelState.IsValid )
                return BadRequest(ModelState);

            var createdRule = provider.Add(AuthInfo, rule);

            // Created wraps the entity the provider returned, not the posted one, so values the
            // provider set appear in the response.
            return Created(createdRule);
        }

        [HttpDelete]
        public virtual IHttpActionResult Delete([FromODataUri] string key)
        {
            // Unlike Get, Delete does not resolve names. "rule1" gets 400, and only a parseable
            // GUID reaches the provider.
            if (!Guid.TryParse(key, out var id))
            {
                return BadRequest();
            }

            provider.Delete(AuthInfo, key);

            return NoContent();
        }
    }
}
