/*
 * Probes Microsoft Graph entity sets through an IGraphClient to find out which of each entity
 * type's properties actually come back, and records every outcome in a CrawlerContext built per
 * call. For each task, structural properties and then navigation properties go through three
 * access styles in order: a collection query limited to one row, a single entity addressed by id,
 * and a direct sub-path under that entity. Each style writes into the result collection for its
 * own Category, so select and expand outcomes for one style share one collection. After all tasks,
 * the raw results are logged and the context's OData annotations are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Crawler.Contracts;
using Cyverex.ServiceManager.Office365.Crawler.Contracts.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Ensure.That;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Office365.Crawler
{
    /// <summary>
    /// Stateless apart from its three injected dependencies; all crawl state lives in the
    /// CrawlerContext created inside CollectAsync.
    /// </summary>
    public class MsGraphCrawler : IMsGraphCrawler
    {
        private readonly ILog logger;
        private readonly IGraphClientFactory graphClientFactory;
        private readonly IJsonSerializer serializer;

        /// <summary>
        /// Rejects any null dependency at construction so later calls can use the fields without
        /// checks.
        /// </summary>
        public MsGraphCrawler(ILog logger, IGraphClientFactory graphClientFactory, IJsonSerializer serializer)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));
            EnsureArg.IsNotNull(graphClientFactory, nameof(graphClientFactory));
            EnsureArg.IsNotNull(serializer, nameof(serializer));

            this.logger = logger;
            this.graphClientFactory = graphClientFactory;
            this.serializer = serializer;
        }

        /// <summary>
        /// Tasks run one after another, each awaited, so Graph requests never overlap. Example: a
        /// task whose type has 3 structural and 2 navigation properties sends 3 + (1+3) + (1+3) + 2
        /// + (1+2) + (1+2) = 19 requests when both instance lookups succeed. Only tasks is checked
        /// for null here.
        /// </summary>
        public async Task<IEnumerable<IEdmVocabularyAnnotation>> CollectAsync(string tenantId, IEdmModel model, IEnumerable<CrawlerTask> tasks)
        {
            EnsureArg.IsNotNull(tasks, nameof(tasks));

            var context = new CrawlerContext(tenantId, model, tasks);

            foreach (var task in tasks)
            {
                await CollectEntitySet(context, task);
            }

            // Runs before returning; a logging failure is caught inside DumpResults and does not
            // stop the annotations from being returned.
            DumpResults(context);

            return context.GetOdataAnnotations();
        }

        /// <summary>
        /// Logs and rethrows. No caller catches this, so a client failure ends the whole crawl and
        /// the remaining tasks are not processed.
        /// </summary>
        private async Task<IGraphClient> GetClient(string tenantId)
        {
            try
            {
                return await graphClientFactory.GetClientAsync(tenantId);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("GetClient failed. {0}", ex);
                throw;
            }
        }

        private async Task CollectEntitySet(CrawlerContext context, CrawlerTask task)
        {
            // A client is requested once per task and shared by all six passes below.
            var client = await GetClient(context.TenantId);

            var structuralProperties = (task.EntitySet.Type.AsElementType() as IEdmEntityType).StructuralProperties();

            // The select passes and the expand passes use the same Category per style, so
            // structural and navigation outcomes land in the same per-category result collection.
            await CollectSearch(context, task, client, Category.SearchExpandable, structuralProperties, CreateSearchSelect);
            await CollectInstance(context, task, client, Category.InstanceExpandable, structuralProperties, CreateInstanceSelect);
            await CollectDirect(context, task, client, Category.DirectExpandable, structuralProperties, CreateDirectSelect);

            var navigationProperties = (task.EntitySet.Type.AsElementType() as IEdmEntityType).NavigationProperties();

            await CollectSearch(context, task, client, Category.SearchExpandable, navigationProperties, CreateSearchExpand);
            await CollectInstance(context, task, client, Category.InstanceExpandable, navigationProperties, CreateInstanceExpand);
            await CollectDirect(context, task, client, Category.DirectExpandable, navigationProperties, CreateDirectExpand);
        }

        /// <summary>
        /// Queries the whole entity set once per property and judges only the first returned
        /// entity. Example: for property displayName with CreateSearchSelect, the request carries
        /// top 1 and select displayName, and the outcome is a success only if that first entity has
        /// a displayName key.
        /// </summary>
        private async Task CollectSearch(CrawlerContext context, CrawlerTask task, IGraphClient client, Category category, IEnumerable<IEdmProperty> properties, Func<IEdmProperty, QueryOption[]> optionsFunc)
        {
            // Fetched once per pass and reused for every property in the loop.
            var propResults = context.GetPropertyAccessResults(task.EntitySet, category);

            foreach (var prop in properties)
            {
                // Each property gets its own try, so one failing request does not stop the
                // remaining properties from being tested.
                try
                {
                    var searchResult = await client.GetEntitiesAsync<GraphObject>(task.EntitySet.Path.Path, optionsFunc.Invoke(prop));

                    // Null results, an empty array and a missing key are recorded with distinct
                    // messages so they can be told apart in the results.
                    if (searchResult is null || searchResult.Values is null)
                    {
                        propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("No results returned from entity set."));
                        continue;
                    }

                    if (searchResult.Values.Length == 0)
                    {
                        propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("Empty entity set."));
                        continue;
                    }

                    // Only the first entity is inspected; the other rows cannot exist because of
                    // the top 1 option.
                    if (!searchResult.Values[0].Properties.ContainsKey(prop.Name))
                    {
                        propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("No property returned for entity."), searchResult.Values[0]);
                        continue;
                    }

                    propResults.AddTestSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, searchResult.Values[0]);
                }
                catch (Exception ex)
                {
                    propResults.AddTestSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, ex, default);
                }
            }
        }

        /// <summary>
        /// Looks up one entity from InstanceSourceEntitySet, which may differ from EntitySet, and
        /// then reads each property from EntitySet/{id} of that entity. The lookup is repeated on
        /// every call, so each task performs it once for structural properties and once for
        /// navigation properties.
        /// </summary>
        private async Task CollectInstance(CrawlerContext context, CrawlerTask task, IGraphClient client, Category category, IEnumerable<IEdmProperty> properties, Func<IEdmProperty, QueryOption[]> optionsFunc)
        {
            var propResults = context.GetPropertyAccessResults(task.EntitySet, category);

            GraphObject? instance = null;
            // failed to get instance
            Exception? exception = null;

            try
            {
                instance = await GetFirstInstanceAsync(task.InstanceSourceEntitySet.Path.Path, client);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // If the lookup threw, every property is marked with that same exception and no
            // per-property requests are sent.
            if (exception is not null)
            {
                foreach (var prop in properties)
                {
                    propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, exception);
                }

                return;
            }

            // An empty or missing lookup result likewise fails every property without sending
            // requests.
            if (instance is null)
            {
                foreach (var prop in properties)
                {
                    propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("No instance found."));
                }

                return;
            }

            // Example: path users with instance id abc gives users/abc.
            var dynamicPath = $"{task.EntitySet.Path.Path}/{instance.Get<string>("id")}";

            foreach (var prop in properties)
            {
                try
                {
                    var singleResult = await client.GetEntityAsync<GraphObject>(dynamicPath, optionsFunc.Invoke(prop));

                    // Null Properties makes the comparison false rather than throwing, so it
                    // counts as a failure.
                    if (singleResult is not null && singleResult.Properties?.ContainsKey(prop.Name) == true)
                    {
                        propResults.AddTestSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, singleResult);
                    }
                    else
                    {
                        propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("No property returned for entity."), singleResult);
                    }
                }
                catch (Exception ex)
                {
                    propResults.AddTestSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, ex, default);
                }
            }
        }

        /// <summary>
        /// Same instance lookup as CollectInstance, but each property is requested as its own
        /// sub-path, e.g. users/abc/manager. The option builders for this style return no options.
        /// </summary>
        private async Task CollectDirect(CrawlerContext context, CrawlerTask task, IGraphClient client, Category category, IEnumerable<IEdmProperty> properties, Func<IEdmProperty, QueryOption[]> optionsFunc)
        {
            var propResults = context.GetPropertyAccessResults(task.EntitySet, category);

            GraphObject? instance = null;
            // failed to get instance
            Exception? exception = null;

            try
            {
                instance = await GetFirstInstanceAsync(task.InstanceSourceEntitySet.Path.Path, client);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (exception is not null)
            {
                foreach (var prop in properties)
                {
                    propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, exception);
                }

                return;
            }

            if (instance is null)
            {
                foreach (var prop in properties)
                {
                    propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("No instance found."));
                }

                return;
            }

            var dynamicPath = $"{task.EntitySet.Path.Path}/{instance.Get<string>("id")}";

            foreach (var prop in properties)
            {
                try
                {
                    var singleResult = await client.GetEntityAsync<GraphObject>($"{dynamicPath}/{prop.Name}", optionsFunc.Invoke(prop));

                    // Success here depends on a value key in the response, not on the property's
                    // own name.
                    if (singleResult is not null && singleResult.Properties?.ContainsKey("value") == true)
                    {
                        propResults.AddTestSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, singleResult);
                    }
                    else
                    {
                        propResults.AddTestNotSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, new InvalidOperationException("No property returned for entity."), singleResult);
                    }
                }
                catch (Exception ex)
                {
                    propResults.AddTestSuccess(prop.Name, prop.PropertyKind == EdmPropertyKind.Navigation, ex, default);
                }
            }
        }

        /// <summary>
        /// Limits the collection query to one row and selects just the tested property.
        /// </summary>
        private QueryOption[] CreateSearchSelect(IEdmProperty property) => new QueryOption[]
        {
            // avoid the long query operations
            new TopOption(1),
            new SelectOption(property.Name),
        };

        /// <summary>
        /// Addresses a single entity, so no row limit is needed.
        /// </summary>
        private QueryOption[] CreateInstanceSelect(IEdmProperty property) => new QueryOption[]
        {
            new SelectOption(property.Name),
        };

        /// <summary>
        /// The property is already named in the request path, so no query options are sent.
        /// </summary>
        private QueryOption[] CreateDirectSelect(IEdmProperty property) => Array.Empty<QueryOption>();

        /// <summary>
        /// Expands the navigation property on at most one row of the collection.
        /// </summary>
        private QueryOption[] CreateSearchExpand(IEdmProperty property) => new QueryOption[]
        {
            // avoid the long query operations
            new TopOption(1),
            new ExpandOption(property.Name),
        };

        private QueryOption[] CreateInstanceExpand(IEdmProperty property) => new QueryOption[]
        {
            new ExpandOption(property.Name),
        };

        /// <summary>
        /// Identical to CreateDirectSelect, so the structural and navigation direct passes send the
        /// same kind of request.
        /// </summary>
        private QueryOption[] CreateDirectExpand(IEdmProperty property) => Array.Empty<QueryOption>();

        /// <summary>
        /// Returns null when the result, its Values or the array is empty; exceptions from the
        /// client are not caught here and reach the caller, which records them per property.
        /// </summary>
        private async Task<GraphObject?> GetFirstInstanceAsync(string path, IGraphClient client)
        {
            // try to find an instance
            var searchResults = await client.GetEntitiesAsync<GraphObject>(path, new QueryOption[] { new TopOption(1) });

            return searchResults?.Values?.Length > 0 ? searchResults.Values[0] : null;
        }

        /// <summary>
        /// Serializes all raw results into one info-level log entry; any failure is only logged as
        /// a warning.
        /// </summary>
        private void DumpResults(CrawlerContext context)
        {
            try
            {
                // Materialized into an array before it is handed to the serializer.
                var results = context.GetRawResults().ToArray();

                logger.InfoFormat("MsGraphCrawler results: {0}", serializer.Serialize(results));
            }
            catch (Exception ex)
            {
                logger.WarnFormat("DumpResults failed: {0}", ex);
            }
        }
    }
}
