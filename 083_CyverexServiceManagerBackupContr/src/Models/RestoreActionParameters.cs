/*
 * Per-request restore options. Every member is nullable, so an unset value differs from false or
 * zero. Names match the members of RestoreSettings.
 */
using System;

namespace Cyverex.ServiceManager.Backup.Contracts.Models;

public class RestoreActionParameters
{
    /// <summary>
    /// The items to restore.
    /// </summary>
    public string[] Items { get; set; }

    /// <summary>
    /// Point in time to roll back to; null when not given.
    /// </summary>
    public DateTime? RollbackTime { get; set; }

    public bool? CreateHardDeletedObjects { get; set; }

    public bool? RestoreParentContainers { get; set; }

    public bool? RestoreDeletedChildren { get; set; }

    public int? RestoreDeletedChildrenLastHours { get; set; }

    public bool? UndeleteLinkedObjects { get; set; }

    public int? UndeleteLinkDepth { get; set; }

    public bool? BackupRestoredItems { get; set; }

    public bool? RunAzureSync { get; set; }
}
