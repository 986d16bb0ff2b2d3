/*
 * Loads a stored last-state object and lets an access handler produce the live protected object
 * for it. The object can be found by type and last-state id, by type and original id, by original
 * path, or by a last-state request path. The handlers from the factory are asked in order, and the
 * first whose IsResponsibleAsync returns true does the access. When none accepts the object, an
 * ObjectNotFoundException carries the object's type and original id.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class LiveObjectAccessor : ILiveObjectAccessor
{
  private readonly IRequestService requestService;
  private readonly ILastStateReader lastStateReader;
  private readonly IFactory<IAccessHandler> handlers;
  private readonly ILog logger;

  public LiveObjectAccessor(IRequestService requestService, ILastStateReader lastStateReader,
    IFactory<IAccessHandler> handlers, ILog logger)
  {
    this.logger = logger;
    this.requestService = requestService;
    this.lastStateReader = lastStateReader;
    this.handlers = handlers;
  }

  public async Task<ProtectedObject> AccessAsync(string objectType, string lastStateId, RestoreContext restoreCtx,
    LiveAccessFlags accessFlags)
  {
    var storedObject = await lastStateReader.ReadAsync(objectType, lastStateId);
    return await AccessObjectAsync(storedObject, restoreCtx, accessFlags);
  }

  public async Task<ProtectedObject> AccessByOriginalIdAsync(string objectType, string originalId,
    RestoreContext restoreCtx, LiveAccessFlags accessFlags = LiveAccessFlags.Default)
  {
    var storedObject = await lastStateReader.ReadByOriginalIdAsync(objectType, originalId);
    return await AccessObjectAsync(storedObject, restoreCtx, accessFlags);
  }

  public async Task<ProtectedObject> AccessByOriginalPathAsync(string originalPath, RestoreContext restoreCtx,
    LiveAccessFlags accessFlags = LiveAccessFlags.Default)
  {
    var storedObject = await lastStateReader.ReadByOriginalPathAsync(originalPath);
    return await AccessObjectAsync(storedObject, restoreCtx, accessFlags);
  }

  /// <summary>
  /// Unlike the other overloads, this one reads the stored object directly from the request service
  /// by path instead of through the last-state reader.
  /// </summary>
  public async Task<ProtectedObject> AccessAsync(string lastStatePath, RestoreContext restoreCtx,
    LiveAccessFlags accessFlags = LiveAccessFlags.Default)
  {
    var storedObject = await requestService.GetAsync(lastStatePath);
    return await AccessObjectAsync(storedObject, restoreCtx, accessFlags);
  }

  /// <summary>
  /// Only one handler ever acts, and handlers after the responsible one are not asked, so when
  /// several could handle an object the first one returned by the factory wins.
  /// </summary>
  private async Task<ProtectedObject> AccessObjectAsync(GraphObject storedObject, RestoreContext restoreCtx,
    LiveAccessFlags accessFlags)
  {
    foreach (var handler in handlers.GetInstances())
    {
      if (await handler.IsResponsibleAsync(storedObject, restoreCtx, accessFlags))
      {
        return await handler.AccessObjectAsync(storedObject, restoreCtx, accessFlags);
      }
    }

    throw new ObjectNotFoundException(storedObject.GetObjectType(), storedObject.GetOriginalId());
  }
}
