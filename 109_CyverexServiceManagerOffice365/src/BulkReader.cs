/*
 * Reads many Graph URLs in groups through batch readers and reports each result or failure per
 * source item. Items are mapped to URLs with PrepareUrl and grouped 20 at a time. Each group gets
 * its own batch reader, which is initialized before its entries are read by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.Office365
{
    internal class BulkReader : IBulkReader
    {
        private readonly IReaderFactory readerFactory;
        protected readonly ILog logger;

        public BulkReader(
            ILog logger,
            IReaderFactory readerFactory)
        {
            this.logger = logger;
            this.readerFactory = readerFactory;
        }

        public async Task ReadBatchAsync(IEnumerable<string> items, Func<string, string> PrepareUrl, string[] props, Action<string, IEnumerable<GraphObject>> OnSuccess, Action<string, Exception> OnError, ExecutionFlow flow = ExecutionFlow.CompleteBatch)
        {
            foreach (var chunk in items.Batch(20))
            {
                var urls = chunk.Select(PrepareUrl).ToArray();
                var reader = readerFactory.CreateBatchReader(urls, null, pageSize: 500, props: props, flow: flow);

                await reader.InitAsync();

                logger.Debug("Read Batch: " + string.Join(",", urls));

                // Index idx pairs a URL with the source item at the same position, and each item's
                // failure is caught on its own so the rest of the group is still read; e.g. 45
                // items form groups of 20, 20 and 5.
                for (int idx = 0; idx < urls.Count(); idx++)
                {
                    var url = urls.ElementAt(idx);
                    var parent = chunk.ElementAt(idx);
                    try
                    {
                        var member = await reader.ReadAllAsync(idx);
                        OnSuccess(parent, member);
                    }
                    catch (Exception err)
                    {
                        logger.Warn($"Failed to retrieve '{url}'", err);
                        OnError(parent, err);
                    }
                }
            }
        }
    }
}
