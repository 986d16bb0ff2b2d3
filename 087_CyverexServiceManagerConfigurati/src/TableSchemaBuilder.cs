/*
 * Registers six configuration entity types with the entity schema registry under their storage
 * table names, for example managedPartition as "Domains" and componentSettings as
 * "MaintenanceSettings".
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;

namespace Cyverex.ServiceManager.Configuration;

public sealed class TableSchemaBuilder : ITableSchemaBuilder
{
	public void RegisterTables(IEntitySchemaRegistry storageRegistry)
	{
		storageRegistry.RegisterEntity<managedTenant>("Tenants");
		storageRegistry.RegisterEntity<connectionCredential>("Credentials");
		storageRegistry.RegisterEntity<managedPartition>("Domains");
		storageRegistry.RegisterEntity<serviceSetting>("Settings");
		storageRegistry.RegisterEntity<componentSettings>("MaintenanceSettings");
		storageRegistry.RegisterEntity<auxiliaryFileObject>("AuxiliaryFiles");
	}
}
