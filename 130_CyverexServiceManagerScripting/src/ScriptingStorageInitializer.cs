/*
 * Defines the Scripts table: the base template plus a builtIn flag, created and modified dates, a
 * name, versioning and a text body. A unique index on name means no two scripts can share a name.
 * The upgrade step runs first, and only while an upgrade is in progress; it currently does
 * nothing.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using log4net;

namespace Cyverex.ServiceManager.Scripting
{
    public sealed class ScriptingStorageInitializer : IStorageInitializer
    {
        readonly ILog logger;

        public ScriptingStorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        public string Name => "Scripts";

        public async Task InitAsync(IDatabaseModeler modeler)
        {
            if(modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
            }

            modeler.AddTable("Scripts", TableTemplate.Base)
                .AddBool("builtIn")
                .AddDate("createdDateTime")
                .AddDate("lastModifiedDateTime")
                .AddName()
                .AddVersioning()
                .AddText(nameof(script.body))
                .AddUniqueIndex(nameof(script.name));
        }
        
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            return Task.CompletedTask;
        }
    }
}
