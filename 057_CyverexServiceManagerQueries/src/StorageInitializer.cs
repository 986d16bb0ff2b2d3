/*
 * Declares the storage tables behind saved queries and their lookup lists (initiators, modified
 * properties, object types, target objects and locations), and adds numbered upgrade steps for
 * older databases. InitAsync first registers those upgrade steps when the modeler reports an
 * upgrade in progress. It then declares every table with its columns and indexes, so the
 * declarations describe the current layout and the numbered steps only bridge earlier versions.
 */
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using log4net;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Queries
{
    public sealed class StorageInitializer : IStorageInitializer
    {
        // the logger
        private readonly ILog logger;

        /// <summary>
        /// Creates a new instance of the <see cref="StorageInitializer" /> class.
        /// </summary>
        /// <param name="logger"></param>
        public StorageInitializer(ILog logger)
        {
            this.logger = logger;
        }

        /// <inheritdoc />
        public string Name => "Queries";

        /// <inheritdoc />
        public async Task InitAsync(IDatabaseModeler modeler)
        {
            // Upgrade steps are registered before any table declaration; when no upgrade is in
            // progress, none are added.
            if (modeler.IsUpgradeInProgress)
            {
                await UpgradeAsync(modeler);
            }

            // Queries
            modeler.AddTable("Queries", TableTemplate.DirectoryObject, true)
                .AddVersioning()
                .AddJson()
                .AddText("targetType", 450)
                .AddText("advancedFilter")
                .AddText("expression")
                .AddBool("default", false)
                .AddText("properties")
                .AddText("orderBy", 450)
                .AddInt("orderDirection")
                .AddText("defaultTarget")
                .AddText("anrFilter")
                .AddBool("shared", false)
                .AddBool("showInAdvancedViewOnly", false)
                .AddIndex("showInAdvancedViewOnly")
                .AddIndex("IX_Queries_name_type", true, "name", "targetType");

            // Initiators
            modeler.AddTable("Initiators", TableTemplate.Base, false)
                .AddName();
            // Each lookup table gets a unique index on name with IgnoreDuplicates chained on.
            // ModifiedProperties differs: its unique index covers the pair of name and
            // declaringType.
            modeler.AddIndex("Initiators", true, "name")
                .IgnoreDuplicates();

            // ModifiedProperties
            modeler.AddTable("ModifiedProperties", TableTemplate.Base, false)
                .AddText("name", 450, false)
                .AddText("displayName", 450, false)
                .AddText("declaringType", 450, false);
            modeler.AddIndex("ModifiedProperties", "IX_ModifiedProperties_name", true, "name", "declaringType")
                .IgnoreDuplicates();

            // ObjectTypes
            modeler.AddTable("ObjectTypes", TableTemplate.Base, false)
                .AddName()
                .AddText("displayName", 450, false);
            modeler.AddIndex("ObjectTypes", true, "name")
                .IgnoreDuplicates();

            // TargetObjects
            modeler.AddTable("TargetObjects", TableTemplate.Base, false)
                .AddName();
            modeler.AddIndex("TargetObjects", true, "name")
                .IgnoreDuplicates();

            // Locations
            modeler.AddTable("Locations", TableTemplate.Base, false)
                .AddName()
                .AddInt("displayOrder", false, 1)
                .AddText("locationType", 450, false);
            modeler.AddIndex("Locations", true, "name")
                .IgnoreDuplicates();
        }

        /// <summary>
        /// Maps each target schema version to the step that brings the previous version up to it.
        /// For example, version 209 runs UpgradeVersion208, which adds displayName to ObjectTypes.
        /// Registration is synchronous, so a completed task is returned.
        /// </summary>
        private Task UpgradeAsync(IDatabaseModeler modeler)
        {
            modeler.AddUpgrade(209, UpgradeVersion208);
            modeler.AddUpgrade(262, UpgradeVersion261);
            modeler.AddUpgrade(266, UpgradeVersion265);
            modeler.AddUpgrade(326, UpgradeVersion325);
            return Task.CompletedTask;

        }

        private void UpgradeVersion208(IDatabaseUpgrade upgrade)
        {
            var table = upgrade.GetTable("ObjectTypes");
            table.AddText("displayName", 450);
        }

        /// <summary>
        /// Version 262 drops Locations and version 266 drops ModifiedProperties. Both tables are
        /// still declared in InitAsync after these steps are registered.
        /// </summary>
        private void UpgradeVersion261(IDatabaseUpgrade upgrade)
        {
            var table = upgrade.GetTable("Locations");
            table.Drop();
        }

        private void UpgradeVersion265(IDatabaseUpgrade upgrade)
        {
            var table = upgrade.GetTable("ModifiedProperties");
            table.Drop();
        }

        /// <summary>
        /// Brings Queries up to version 326 by adding the showInAdvancedViewOnly flag, defaulting
        /// to false, and its index, matching the column declared for new databases.
        /// </summary>
        private void UpgradeVersion325(IDatabaseUpgrade upgrade)
        {
            var table = upgrade.GetTable("Queries");
            table.AddBool("showInAdvancedViewOnly", false)
                .AddIndex("showInAdvancedViewOnly");
        }
    }
}
