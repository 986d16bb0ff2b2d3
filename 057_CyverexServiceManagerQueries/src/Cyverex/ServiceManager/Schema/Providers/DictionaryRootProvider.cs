/*
 * Supplies the single dictionary root entity, registered under the name "dictionary". It is built
 * once at construction with a fixed well-known id and flagged as built-in. Its managed system id
 * is the database installation id, which ties the root to the current installation.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Storage.Contracts;

namespace Cyverex.ServiceManager.Schema.Providers
{
    public class DictionaryRootProvider : BaseSingletonProvider
    {
        public DictionaryRootProvider(IDatabaseMetadata databaseMetadata) : base("dictionary", CreateInstance(databaseMetadata))
        {
          
        }

        private static singletonEntity CreateInstance(IDatabaseMetadata databaseMetadata)
        {
            return new dictionaryRoot()
            {
               id = WellKnownId.DictionaryRoot.ToString(),
               objectName = "dictionary",
               builtIn = true,
               objectType = "cyverex.graph.dictionaryRoot",
               managedSystemId = databaseMetadata.GetInstallationId()
            };
        }
    }
}
