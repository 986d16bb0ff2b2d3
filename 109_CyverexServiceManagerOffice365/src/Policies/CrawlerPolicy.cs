/*
 * Turns the "entities" parameter of an action request into crawl tasks over Graph schema entity
 * sets, has the crawler collect vocabulary annotations for a tenant over those tasks, and saves
 * them as a CSDL XML file. GetTasks checks each entry against the entity container of the model
 * from schema.GetModel(), and CollectAndSaveXmlAsync passes the resulting tasks, together with
 * that model, to the crawler.
 */
using Cyverex.ServiceManager.Office365.Crawler.Contracts;
using Cyverex.ServiceManager.Office365.Crawler.Contracts.Contracts;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Policy.Contracts.Attributes;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

using log4net;

using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Vocabularies;

using System.Xml;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Office365.Policies
{
    /// <summary>
    /// Crawler policy handler.
    /// </summary>
    internal sealed class CrawlerPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        #region Private Fields

        private readonly IMsGraphCrawler crawler;
        /// <summary>
        /// Source of the EDM model used both to check entity set names and to drive the crawl.
        /// </summary>
        private readonly IMsGraphSchema schema;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Crawler policy handler constructor.
        /// </summary>
        /// <param name="logger">ILog implementation.</param>
        /// <param name="crawler">IMsGraphCrawler implementation.</param>
        /// <param name="schema">MsGraphSchema implementation.</param>
        public CrawlerPolicy(ILog logger, IMsGraphCrawler crawler, IMsGraphSchema schema) : base(logger, PolicyType.Invoke, BuiltinPolicyId.Crawler)
        {
            EnsureThat.EnsureArg.IsNotNull(crawler, nameof(crawler));
            EnsureThat.EnsureArg.IsNotNull(schema, nameof(schema));

            this.crawler = crawler;
            this.schema = schema;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds one task per valid entry; if the parameter is missing or is not a sequence of
        /// strings, it only logs a warning and returns an empty list, never null.
        /// </summary>
        private IEnumerable<CrawlerTask> GetTasks(ActionRequest request)
        {
            var tasks = new List<CrawlerTask>();

            // entities;
            if (request.Parameters?.TryGetValue("entities", out object value) == true && value != null && value is IEnumerable<string> entities)
            {
                var schemaModel = schema.GetModel();

                foreach (var item in entities)
                {
                    // Each entry is "set" or "set|instanceSet": "users|groups" gives EntitySet
                    // users and InstanceSourceEntitySet groups, and any parts after the second are
                    // ignored.
                    var section = item.Split("|", StringSplitOptions.RemoveEmptyEntries);
                    var entitySetName = section[0];

                    // Ensure that the EntitySets pairs are Valid
                    var entitySet = schemaModel.EntityContainer.FindEntitySet(entitySetName);
                    // Unknown names are skipped with a warning rather than failing the request, so
                    // one bad entry drops only its own task.
                    if (entitySet == null)
                    {
                        logger.WarnFormat("EntitySet not found: {0}", entitySetName);
                        continue;
                    }
                    // Without a second part the instance source falls back to the entity set
                    // itself.
                    var instanceEntitySet = section.Length > 1 ? schemaModel.EntityContainer.FindEntitySet(section[1]) : entitySet;
                    if (instanceEntitySet == null)
                    {
                        logger.WarnFormat("Instance EntitySet not found: {0}", entitySetName);
                        continue;
                    }

                    tasks.Add(new CrawlerTask() { EntitySet = entitySet, InstanceSourceEntitySet = instanceEntitySet });
                }
            }
            else
            {
                logger.WarnFormat("Required parameter not found: entities");
            }

            return tasks;
        }

        /// <summary>
        /// Any exception from collecting, serializing or writing is logged as a warning and not
        /// rethrown.
        /// </summary>
        private async Task CollectAndSaveXmlAsync(string tenantId, IEnumerable<CrawlerTask> tasks)
        {
            try
            {
                var annotations = await crawler.CollectAsync(tenantId, schema.GetModel(), tasks);

                // Only the collected annotations go into this new model, so the written CSDL holds
                // annotations and not the schema's own types.
                var newModel = new EdmModel();
                foreach (var item in annotations)
                {
                    newModel.AddVocabularyAnnotation(item);
                }

                bool writesuc = false;
                var builder = new System.Text.StringBuilder();
                // The writer is disposed before the builder is read, which flushes it; reading
                // inside the using block could give incomplete XML.
                using (var writer = XmlWriter.Create(builder))
                {
                    writesuc = CsdlWriter.TryWriteCsdl(newModel, writer, CsdlTarget.OData, out IEnumerable<Microsoft.OData.Edm.Validation.EdmError> errors);
                }

                // When CSDL writing reports failure, nothing is saved.
                if (writesuc)
                {
                    var tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "temp");

                    // The name carries a local timestamp to the second, so two runs in the same
                    // second target one path and File.WriteAllText lets the later one replace the
                    // earlier.
                    var path = Path.Combine(tempFolder, "crawler_result_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml");

                    File.WriteAllText(path, builder.ToString());
                }
            }
            catch (Exception ex)
            {
                logger.WarnFormat("CollectAndSaveXmlAsync Failed: {0}", ex);
            }
        }

        #endregion
    }
}
