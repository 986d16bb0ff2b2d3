using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Storage.Management;

/// <summary>
/// Declares the storage link of the storage management tables: a storage holds its backup sets,
/// matched on the backup set's storageId, and a backup set reaches its storage through "storage".
/// </summary>
public sealed class StorageMgmtLinkBuilder : ILinkDefintionBuilder
{
    /// <summary>
    /// This id identifies the link definition in storage, so it must stay the same.
    /// </summary>
    private readonly Guid storageBackupSetsId = new("6C1B2F0E-5A3D-4E7B-9C8A-1D2E3F405162");

    public IEnumerable<LinkDefinition> GetDefinitions()
    {
        return
        [
            new LinkDefinition
            {
                // A new storage has no backup sets yet.
                Flags = LinkFlags.InCanBeEmpty | LinkFlags.OutCanBeEmpty,
                LeftType = TableName.Storages,
                Relation = "backupSets",
                RightType = TableName.BackupSets,
                RightKey = "storageId",
                UniqueId = storageBackupSetsId,
                BackLink = "storage"
            }
        ];
    }
}
