/*
 * Carries one backup job's identifier, its backup action configuration and the OData entity type
 * that job covers.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Backup.Contracts;

public class BackupJobDetails
{
    public string JobId { get; set; }
    public backupActionConfig Action { get; set; }
    public IEdmEntityType EntityType { get; set; }
}
