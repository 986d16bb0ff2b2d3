/*
 * Reads and writes link data in SQL tables. It checks for, and lists, the link rows that hold a
 * given Guid on either side, and it inserts or updates link definition rows. The link-row reads
 * hold the maintenance lock for the whole method through a using declaration. The definition
 * writes take no lock and run in the caller's optional command scope. Filters are built as SQL
 * text, and Guids are rendered by the key converter.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using Ensure.That;
using log4net;

namespace Cyverex.ServiceManager.Storage
{
	public partial class LinkService : ILinkService, IStorageInitializer
	{
		public async Task<bool> ReferencesExistAsync(Guid id, IList<Reference> refs)
		{
			// The lock is keyed by the Guid here, not by table name as in GetReferencesAsync, and
			// it is held across every per-table query.
			using var _ = await maintenanceLock.AccessStorageAsync(id);
			// Runs one COUNT query per link table. For example, refs with type ids 3 and 5 in
			// table A and 7 in table B give two queries; table A's filter is (type=3 OR type=5)
			// AND (left=id OR right=id).
			foreach (var group in refs.GroupBy(item => item.LinkTable))
			{
				var idFilter = string.Join(" OR ", group.Select(item => $"{LinkValueProps.TypeId}={item.Id}"));
				idFilter = $"({idFilter}) AND ";
				idFilter += $"({LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {LinkValueProps.RightId}={keyConverter.ToFilterValue(id)})";
				// Returns at the first table with a match, so later tables are not queried.
				if (await commands.CreateQueryRequest().QuerySingleAsync<int>(new Query($"SELECT COUNT(*) FROM {group.Key} WHERE {idFilter}", group.Key)) > 0)
					return true;
			}

			// Also reached when refs is empty.
			return false;
		}

		public async Task<LinkDefinition> CreateLinkDefinitionAsync(LinkDefinition definition, CommandScope? scope = null)
		{
			var insertRequest = commands.CreateInsertRequest();
			insertRequest.AddParameter(LinkDefProps.Description, definition.Description);
			insertRequest.AddParameter(LinkDefProps.Flags, definition.Flags);
			insertRequest.AddParameter(LinkDefProps.LeftType, definition.LeftType);
			insertRequest.AddParameter(LinkDefProps.Relation, definition.Relation);
			insertRequest.AddParameter(LinkDefProps.RightType, definition.RightType);
			insertRequest.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
			insertRequest.AddParameter(LinkDefProps.BackLink, definition.BackLink);
			insertRequest.AddParameter(LinkDefProps.RightKey, definition.RightKey);
			insertRequest.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
			insertRequest.AddParameter(LinkDefProps.LinkTable, definition.LinkTable);
			// The insert hands back the generated Id column. It is written onto the passed
			// definition, and that same instance is returned.
			var result = await insertRequest.ExecuteAsync("LinkDefinition", scope, false, LinkDefProps.Id);
			definition.Id = (long)result[LinkDefProps.Id];
			logger.Info($"Link definition created {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
			return definition;
		}

		public async Task UpdateLinkDefinitionAsync(LinkDefinition definition, CommandScope? scope = null)
		{
			var request = commands.CreateUpdateRequest();
			request.AddParameter(LinkDefProps.Description, definition.Description);
			request.AddParameter(LinkDefProps.Flags, definition.Flags);
			request.AddParameter(LinkDefProps.LeftType, definition.LeftType);
			request.AddParameter(LinkDefProps.Relation, definition.Relation);
			request.AddParameter(LinkDefProps.RightType, definition.RightType);
			request.AddParameter(LinkDefProps.UniqueId, definition.UniqueId);
			request.AddParameter(LinkDefProps.BackLink, definition.BackLink);
			request.AddParameter(LinkDefProps.RightKey, definition.RightKey);
			request.AddParameter(LinkDefProps.LeftKey, definition.LeftKey);
			request.AddParameter(LinkDefProps.LinkTable, definition.LinkTable);
			// Every column is overwritten. The row is chosen only by Id, which is passed as text.
			var filter = new SimpleCommandCondition { Key = LinkDefProps.Id, KeyValue = definition.Id.ToString() };
			await request.ExecuteAsync(new[] { filter }, "LinkDefinition", scope, null);
			logger.Info($"Link definition updated {definition.Id}. {definition.LeftType} > {definition.Relation} > {definition.RightType} ({definition.Flags})");
		}

		public async Task<ReferenceValue[]> GetReferencesAsync(Guid id, string targetTable)
		{
			// Matches rows of any link type where the Guid is on either side.
			var idFilter = $"{LinkValueProps.LeftId}={keyConverter.ToFilterValue(id)} OR {LinkValueProps.RightId}={keyConverter.ToFilterValue(id)}";
			using var _ = await maintenanceLock.AccessStorageAsync(targetTable);
			var columns = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";
			// Guids are returned as "N"-format strings of 32 hex digits without hyphens.
			return (await commands.CreateQueryRequest().QueryAsync<LinkValue>(new Query($"SELECT {columns} FROM {targetTable} WHERE {idFilter}", targetTable)))
				.Select(item => new ReferenceValue
				{
					Id = item.Id,
					LeftId = item.LeftId.ToString("N"),
					RightId = item.RightId.ToString("N"),
					TypeId = item.TypeId
				})
				.ToArray();
		}
	}
}
