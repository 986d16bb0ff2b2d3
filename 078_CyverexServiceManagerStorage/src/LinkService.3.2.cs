/*
 * Stores and removes links, each a left id, right id and type id, in a named link table.
 * CleanAsync, DeleteAsync and GetRows each take the maintenance lock for the table first. The two
 * write methods then open a transaction scope and commit it as their last step, while GetRows runs
 * its query through the retry helper. CleanAsync can clear the existing links for each left id and
 * type through CleanLinkAsync before it bulk-copies the new rows. TryCreateAsync inserts a single
 * link and reports false when the storage error translates to a conflict.
 */
namespace Cyverex.ServiceManager.Storage;

using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Deltas;
using Cyverex.ServiceManager.Schema.Contracts.Schema2;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using Cyverex.ServiceManager.Storage.Contracts.Schema;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using Cyverex.ServiceManager.Storage.SQL;
using Cyverex.ServiceManager.Storage.SQL.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public class LinkService : ILinkService, IStorageInitializer
{
  private readonly ICommandFactory commands;
  private readonly ILinkKeyConverter keyConverter;
  private readonly ILogger<LinkService> logger;
  /// <summary>
  /// Taken per link table name; the lock is always acquired before any transaction or query on that
  /// table.
  /// </summary>
  private readonly IMaintenanceLock maintenanceLock;
  private readonly ISchemaManager schemaManager;
  private readonly ISchemaProvider schemaProvider;
  private readonly IErrorTranslator errorTranslator;
  private readonly IStorageRetry storageRetry;

  public LinkService (
    ILinkKeyConverter keyConverter,
    ILogger<LinkService> logger,
    IMaintenanceLock maintenanceLock,
    ISchemaManager schemaManager,
    ISchemaProvider schemaProvider,
    IErrorTranslator errorTranslator,
    ICommandFactory commands,
    IStorageRetry storageRetry)
  {
    this.commands = commands;
    this.keyConverter = keyConverter;
    this.logger = logger;
    this.maintenanceLock = maintenanceLock;
    this.schemaManager = schemaManager;
    this.schemaProvider = schemaProvider;
    this.errorTranslator = errorTranslator;
    this.storageRetry = storageRetry;
  }

  public async Task CleanAsync (IEnumerable<LinkIds> ids, bool cleanCurrentValues, string linkTable)
  {
    // The lock is taken before the transaction opens, and the two are disposed in reverse order,
    // so the transaction ends while the lock is still held.
    using (await this.maintenanceLock.AccessStorageAsync (linkTable))
    using (var scope = await commands.CreateTransactionScopeAsync (null))
    {
      var dbScope = scope.Instance;
      if (cleanCurrentValues)
      {
        // Grouping by left id and then type issues one delete per distinct pair: ids (A,1), (A,1),
        // (A,2), (B,1) produce three deletes.
        foreach (var lg in ids.GroupBy (a => a.LeftId))
        {
          foreach (var typeGroup in lg.GroupBy (a => a.TypeId))
          {
            await CleanLinkAsync (lg.Key, linkTable, typeGroup.Key, dbScope);
          }
        }
      }

      // The copy request gets one row per item, duplicates included, and runs in the same scope as
      // the deletes above.
      var request = commands.CreateCopyRequest ();
      foreach (var item in ids)
      {
        request.AddRow ();
        request.SetValue ("leftId", item.LeftId);
        request.SetValue ("rightId", item.RightId);
        request.SetValue ("typeId", item.TypeId);
      }

      await request.ExecuteAsync (linkTable, dbScope);
      // Commit happens only after the copy returns, so a failed copy never commits the preceding
      // deletes.
      dbScope.Commit ();
    }
  }

  /// <summary>
  /// Removes every row for the left id and type, whatever its right id; it uses the caller's scope
  /// and leaves committing to the caller.
  /// </summary>
  public async Task CleanLinkAsync (Guid leftId, string linkTable, long typeId, ITransactionScope scope)
  {
    var request = commands.CreateDeleteRequest ();
    await request.ExecuteAsync (new SimpleCommandCondition[] {
      new () {
        Key = LinkValueProps.LeftId,
        KeyValue = $"'{leftId}'"
      },
      new () {
        Key = LinkValueProps.TypeId,
        KeyValue = typeId.ToString ()
      }
    }, linkTable, scope);
  }

  public async Task<IEnumerable<string>> DeleteAsync (UnlinkRequest request, Reference definition)
  {
    var deletedRightIds = new List<string> ();
    using (await this.maintenanceLock.AccessStorageAsync (definition.LinkTable))
    using (var scope = await commands.CreateTransactionScopeAsync (null))
    {
      // With no right ids, every link of this definition's type for the left id is removed, and
      // the returned list stays empty.
      if (request.RightIds == null || !request.RightIds.Any ())
      {
        var delLinkRequest = commands.CreateDeleteRequest ();
        await delLinkRequest.ExecuteAsync (new SimpleCommandCondition[] {
          new () {
            Key = LinkValueProps.LeftId,
            KeyValue = keyConverter.ToFilterValue (request.LeftId)
          },
          new () {
            Key = LinkValueProps.TypeId,
            KeyValue = definition.Id.ToString ()
          }
        }, definition.LinkTable, scope.Instance);
      }
      else
      {
        // Each right id is deleted separately so that the affected-row count shows which links
        // actually existed.
        foreach (var rightId in request.RightIds)
        {
          var keyValueRight = keyConverter.ToFilterValue (rightId);
          var delLinkRequest = commands.CreateDeleteRequest ();
          var deleted = await delLinkRequest.ExecuteAsync (new SimpleCommandCondition[] {
            new () {
              // The left id is parsed with Guid.Parse here, which throws FormatException for text
              // that is not a GUID.
              Key = LinkValueProps.LeftId,
              KeyValue = $"'{Guid.Parse (request.LeftId)}'"
            },
            new () {
              Key = LinkValueProps.RightId,
              KeyValue = keyValueRight
            },
            new () {
              Key = LinkValueProps.TypeId,
              KeyValue = definition.Id.ToString ()
            }
          }, definition.LinkTable, scope.Instance);
          // Only right ids that matched at least one row are reported back.
          if (deleted > 0)
            deletedRightIds.Add (rightId);
        }
      }

      scope.Instance.Commit ();
    }

    return deletedRightIds;
  }

  public async Task<ReferenceValue[]> GetRows (IEnumerable<Reference> references, IEnumerable<string> leftIds)
  {
    if (references == null || !references.Any ())
      return Array.Empty<ReferenceValue> ();

    var targets = references.Select (item => item.LinkTable).Distinct ();
    // Only one link table per call is supported; references spread over two tables throw.
    if (targets.Count () > 1)
      throw new NotSupportedException ();

    var targetTable = targets.First ();
    // An empty left-id list returns before any SQL is built or the lock is taken.
    if (!leftIds.Any ())
      return Array.Empty<ReferenceValue> ();

    // For references with ids 3 and 7 and left ids x and y, the filter becomes (type=3 OR type=7)
    // AND (left=x' OR left=y'), where x' and y' are the converter's filter values.
    var typeFilter = $"({string.Join (" OR ", references.Select (item => $"{LinkValueProps.TypeId}={item.Id}"))}) AND ";
    var leftIdFilter = typeFilter + $"({string.Join (" OR ", leftIds.Select (item => $"{LinkValueProps.LeftId}={keyConverter.ToFilterValue (item)}"))})";


    // The lock is acquired inside the retried delegate, so each attempt takes and releases it
    // again.
    return await storageRetry.ExecuteAsync (async () =>
    {
      using (await this.maintenanceLock.AccessStorageAsync (targetTable))
      {
        var fields = $"{LinkValueProps.Id}, {LinkValueProps.LeftId}, {LinkValueProps.RightId}, {LinkValueProps.TypeId}";
        var select = $"SELECT {fields} FROM {targetTable} WHERE {leftIdFilter}";
        var items = (await commands.CreateQueryRequest ().QueryAsync<LinkValue> (new Query (select, targetTable)));

        // Left and right ids are formatted with "N", giving 32 hex digits without hyphens.
        return items.Select (item => new ReferenceValue
        {
          Id = item.Id,
          LeftId = item.LeftId.ToString ("N"),
          RightId = item.RightId.ToString ("N"),
          TypeId = item.TypeId
        }).ToArray ();
      }
    });
  }

  /// <summary>
  /// Returns true when the insert affects at least one row. It returns false when no row is
  /// affected or when the translated error is a ConflictException.
  /// </summary>
  private async Task<bool> TryCreateAsync (string table, string leftId, string rightId, long typeId, ITransactionScope scope)
  {
    var request = commands.CreateInsertRequest ();
    request.AddParameter (LinkValueProps.LeftId, leftId);
    request.AddParameter (LinkValueProps.RightId, rightId);
    request.AddParameter (LinkValueProps.TypeId, typeId);

    try
    {
      return await request.ExecuteNoQueryAsync (table, scope) > 0;
    }
    catch (Exception ex)
    {
      var serr = this.errorTranslator.Translate (ex);
      if (!(serr is ConflictException))
        throw;
    }

    return false;
  }
}
