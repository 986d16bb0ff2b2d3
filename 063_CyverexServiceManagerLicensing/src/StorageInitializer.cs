/*
 * Declares the licensing storage. Each init runs the upgrade step first when an upgrade is in
 * progress, then declares the Subscriptions table from the directory-object template with a
 * licenseData text column of length int.MaxValue and a lastReportDateTime date column.
 */
namespace Cyverex.ServiceManager.Licensing
{
    using Cyverex.ServiceManager.Storage.Contracts;
    using log4net;

    public sealed class StorageInitializer : IStorageInitializer
    {
        private readonly ILog logger;

        public StorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        public string Name => "Licensing";

        public async Task InitAsync(IDatabaseModeler modeler)
        {
            if (modeler.IsUpgradeInProgress)
            {
                await this.UpgradeAsync(modeler);
            }

            modeler.AddTable("Subscriptions", TableTemplate.DirectoryObject, true)
                .AddText("licenseData", int.MaxValue, true)
                .AddDate("lastReportDateTime", true);
        }

        /// <summary>
        /// Completes at once with no schema changes.
        /// </summary>
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            return Task.CompletedTask;
        }
    }
}
