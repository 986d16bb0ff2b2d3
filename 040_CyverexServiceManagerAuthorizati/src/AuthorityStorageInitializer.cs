/*
 * Declares the Authority storage tables Principals, Roles, Accounts and ProfileElements through
 * the database modeler, each on the directory-object template. When an upgrade is in progress, the
 * versioned upgrade steps are registered before the tables are declared.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Authorization
{
    public sealed class AuthorityStorageInitializer : IStorageInitializer
    {
        private readonly ILog logger;

        public AuthorityStorageInitializer ( ILog logger )
        {
            this.logger = logger;
        }

        public string Name => "Authority";

        public async Task InitAsync ( IDatabaseModeler modeler )
        {
            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync( modeler);
                
            }

            // The two unique indexes let the same name or externalId recur only under a different
            // externalSystemId or source.
            modeler.AddTable("Principals", TableTemplate.DirectoryObject, true)
                .AddInt64("source")
                .AddInt64("type")
                .AddText("externalId", 450)
                .AddText("externalSystemId", 450, true)
                .AddText("alternateName", int.MaxValue, true)
                .AddIndex("IX_Principals_extid_source", true, new string[] { "externalId", "externalSystemId", "source" })
                .AddIndex("IX_Principals_name_source", true, new string[] { "name", "externalSystemId", "source" });

            // Claim and name are each unique, matching the claim lookup used when roles are
            // seeded.
            modeler.AddTable("Roles", TableTemplate.DirectoryObject, true)
                .AddText("claim", 450)
                .AddUniqueIndex("claim")
                .AddUniqueIndex("name");

            modeler.AddTable("Accounts", TableTemplate.DirectoryObject, true)
                .AddInt64("sourceType")
                .AddText("sourceId", 450, true)
                .AddText("externalId", 450)
                .AddText("claims", int.MaxValue, true)
                .AddIndex("IX_Accounts_extid_source", true, new string[] { "externalId", "sourceId", "sourceType" })
                .AddIndex("IX_Accounts_name_source", true, new string[] { "name", "sourceId", "sourceType" });

            // A profile element name is unique within one account; the plain accountId index
            // serves lookups by account.
            modeler.AddTable("ProfileElements", TableTemplate.DirectoryObject, true)
                .AddText("data", int.MaxValue, true)
                .AddGuid("accountId")
                .AddUniqueIndex(new[] { "name", "accountId" } )
                .AddIndex("accountId");
        }

        /// <summary>
        /// Pairs each upgrade step with a version number for the modeler; no work is awaited, so a
        /// completed task is returned.
        /// </summary>
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            modeler.AddUpgrade(310, this.UpgradeVersion309);
            modeler.AddUpgrade(352, this.UpgradeVersion351);
            return Task.CompletedTask;
        }

        private void UpgradeVersion309(IDatabaseUpgrade upgrade)
        {
            upgrade.GetTable("ProfileElements").Drop();
        }

        private void UpgradeVersion351(IDatabaseUpgrade upgrade)
        {
            // Removes the groupIds column from Principals; that column is not among those declared
            // in InitAsync.
            upgrade.GetTable("Principals").RemoveColumn("groupIds");
        }
    }
}
