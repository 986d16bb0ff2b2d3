/*
 * Supplies a single link definition that relates DiffContainers to DiffRecords through the records
 * relation, with DiffRecords referring back by containerId and the Backup and DayIsolated flags
 * set.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Backup
{
    public sealed class LinkDefintionBuilder : ILinkDefintionBuilder
    {
        /// <summary>
        /// A fixed id gives the definition the same identity each time it is produced.
        /// </summary>
        private readonly Guid containterRecordsId = new Guid("109C865E-B84E-4273-82F4-A76454848D8F");
        private readonly Guid jobTenantId = new Guid("50CCF666-DA1E-497E-B4C9-0C5A29FABDC2");

        public IEnumerable<LinkDefinition> GetDefinitions()
        {
            yield return new LinkDefinition() {
                Flags = LinkFlags.Backup | LinkFlags.DayIsolated,
                LeftType = "DiffContainers",
                Relation = "records",
                RightType = "DiffRecords",
                UniqueId = containterRecordsId,
                RightKey = "containerId"
            };
        }
    }
}
