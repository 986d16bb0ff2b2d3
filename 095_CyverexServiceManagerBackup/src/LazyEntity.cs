/*
 * Wraps an async read of a GraphObject so it runs only when first requested and its result is
 * shared by later callers; TryGetAsync turns a failed read into a logged default value.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.VisualStudio.Threading;

namespace Cyverex.ServiceManager.Backup
{
    public class LazyEntity : ILazyEntity
    {
        private readonly ILog logger;
        private readonly AsyncLazy<GraphObject> reader;

        public LazyEntity(
            System.Func<Task<GraphObject>> reader,
            ILog logger)
        {
            this.logger = logger;
            // The factory is not run here; AsyncLazy starts it on the first GetValueAsync call.
            this.reader = new AsyncLazy<GraphObject>(reader);
        }

        public Task<GraphObject> GetAsync()
        {
            return this.reader.GetValueAsync();
        }

        public async Task<GraphObject> TryGetAsync()
        {
            try
            {
                return await this.reader.GetValueAsync();
            }
            catch (System.Exception e)
            {
                this.logger.Info("Failed to read lazy entity: " + e.Message);
                // Callers get the default GraphObject instead of the exception, so they must check
                // for it.
                return default;
            }
        }
    }
}
