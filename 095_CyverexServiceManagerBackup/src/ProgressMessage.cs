/*
 * Reports backup collection progress for one entity set as a single job message that is created
 * once and then updated in place. InitAsync must run first. It turns reporting on only during a
 * full sync over multi-target paths, and it tries to get a total object count for percentage
 * estimates. ProgressAsync then posts at most one update every 15 seconds, and only when the
 * collected count has grown. A final call always reports the collected total.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
  public class ProgressMessage
  {
    private readonly ILog logger;
    private readonly IRequestService requestService;
    private readonly EntitySetState entitySetState;
    private readonly IJobActionContext context;

    private readonly string objectTypeName;
    private readonly IEdmEntityType azureDirObjType;

    private DateTime lastReportTime;
    private int lastReportedCount;
    private long? totalCount;
    private executionMessage reportedMessage;
    private bool inited;

    public ProgressMessage(IJobActionContext context, EntitySetState entitySetState,
      IRequestService requestService, ISchema schema, string objectTypeName, ILog logger)
    {
      this.logger = logger;
      this.requestService = requestService;
      this.objectTypeName = objectTypeName;
      this.entitySetState = entitySetState;
      this.context = context;
      // Only paths whose type is or derives from this directory object type are counted in
      // advance.
      this.azureDirObjType = schema.GetEntityType("microsoft.graph.directoryObject");
    }

    public async Task InitAsync(IEnumerable<IRequestPath> paths)
    {
      if (entitySetState.FullSync)
      {
        paths = paths.Where(a => a != null);

        var counters = new List<long>();

        foreach (var a in paths)
        {
          // Returning here leaves inited false, so ProgressAsync never reports during this run.
          if (!a.IsMultiTarget) return; // For single targets logging progress is not supported.

          var c = await CounterObjectsAsync(a)
              .ConfigureAwait(false);

          if (c != null) counters.Add((long)c);
        }

        // A total is kept only when every path produced a count. If one count is missing,
        // totalCount stays null and no percentage is shown later.
        if (counters.Count == paths.Count())
        {
          totalCount = counters.Sum();
        }

        inited = true; // total count may not be determined, but init has been completed.
      }
    }

    public async Task ProgressAsync(bool final = false)
    {
      if (!inited) return;

      // A final call skips the time and growth checks and leaves lastReportTime and
      // lastReportedCount unchanged.
      if (final)
      {
        await ReportMessageAsync(Messages.Backup_CollectedItems.SafeFormat(entitySetState.TotalCount, objectTypeName))
            .ConfigureAwait(false);
      }
      else if (DateTime.UtcNow - lastReportTime > TimeSpan.FromSeconds(15))
      {
        // lastReportTime starts at the DateTime default, its minimum value, so the first non-final
        // call always passes the 15-second throttle.
        var collected = entitySetState.TotalCount;

        if (collected > lastReportedCount)
        {
          // Taking the larger value handles a total that is unknown (treated as 0) or already
          // exceeded. Example: totalCount 2000 and collected 500 give 25%. With no total, c equals
          // collected, so the plain count is reported.
          var c = Math.Max(totalCount.GetValueOrDefault(), collected);

          if (collected < c)
          {
            // Estimate progress.
            await ReportMessageAsync(Messages.Backup_CollectedItemsPercents.SafeFormat(Math.Round((decimal)collected * 100.0m / (decimal)c),
              objectTypeName, collected, c))
              .ConfigureAwait(false);
          }
          else
          {
            // Can't estimate progress.
            await ReportMessageAsync(Messages.Backup_CollectedItems.SafeFormat(collected, objectTypeName))
              .ConfigureAwait(false);
          }

          lastReportedCount = collected;
          lastReportTime = DateTime.UtcNow;
        }
      }
    }

    private async Task<long?> CounterObjectsAsync(IRequestPath path)
    {
      long? result = null;

      // Null is returned for null or single-target paths, for types that are not directory
      // objects, and when the count fails.
      if (path != null && path.IsMultiTarget)
      {
        if (path.EntityType.IsOrInheritsFrom(azureDirObjType))
        {
          try
          {
            var c = await requestService.CountAsync(path.ToString(true), flow: ExecutionFlow.Local)
                .ConfigureAwait(false);

            result = c;
          }
          catch (Exception ex)
          {
            logger.Info("Failed to count " + path.EntityType.FullTypeName(), ex);
          }
        }
      }

      return result;
    }

    private async Task ReportMessageAsync(string text)
    {
      // Once a message exists, it is updated instead of posting a new one. If the update returns
      // null, the previous message object is kept.
      if (reportedMessage?.id != null)
      {
        try
        {
          var m = await context.Messages.UpdateMessageAsync(reportedMessage?.id, text, DateTime.UtcNow)
            .ConfigureAwait(false);

          if (m != null) reportedMessage = m;

          return;
        }
        catch (Exception ex)
        {
          logger.Info("Failed to update progress message", ex);
          // Only a NotFound failure falls through to post a fresh message. Any other error drops
          // this report.
          if (ex.GetStatusCode() != HttpStatusCode.NotFound) return;
        }
      }

      var t = await context.Messages.ReportAsync(text)
        .ConfigureAwait(false);

      reportedMessage = t;
    }
  }
}
