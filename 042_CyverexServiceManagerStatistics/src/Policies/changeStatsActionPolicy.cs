/*
 * Runs before the provider and answers statistics queries itself. Change statistics come from the
 * change stats service as last-hour or daily figures and are converted into a statsReport. They
 * are requested through the stats function on historyRecord collections or historyStats on the
 * statistics root. The protectionStats function on the root instead returns the statistics
 * service's managed system objects for one system. Both branches record this policy's Id as the
 * request handler, and any other request passes through untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.Statistics.Extensions;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics.Policies
{
	internal sealed class ChangeStatsActionPolicy : Policy.Contracts.Policy
	{
		#region Private data members

		private readonly IEdmEntityType recordType;
		private readonly IEdmEntityType rootType;

		private readonly IChangeStatsService changeStatsService;
		private readonly IStatisticsService statsService;

		#endregion

		#region Constructors

		public ChangeStatsActionPolicy(ILog logger,
			IChangeStatsService changeStatsService,
			IStatisticsService statsService,
			Schema.Contracts.ISchema schema)
			: base(logger, PolicyType.PreProvider, BuiltinPolicyId.ChangeStatsAction)
		{
			this.recordType = schema.GetEntityType("cyverex.graph.historyRecord");
			this.rootType = schema.GetEntityType("cyverex.graph.statisticsRoot");
			this.changeStatsService = changeStatsService;
			this.statsService = statsService;
		}

		#endregion

		#region Public methods

		public override async Task PreExecuteAsync(ActionRequest request)
		{
			if ((request.EntityType == this.recordType && request.IsMultiTarget && request.Action.Equals("stats", StringComparison.OrdinalIgnoreCase)) ||
				(request.EntityType == this.rootType && request.Action.Equals("historyStats", StringComparison.OrdinalIgnoreCase)))
			{
				int days = request.GetParameter<int>("days", 0);
				int timeZone = request.GetParameter<int>("timeZone", 0);
				var now = DateTime.UtcNow;
				// The UTC ticks serve only to format an offset: timeZone 120 gives "+02:00" and
				// -330 gives "-05:30". Values beyond ±840 minutes make the DateTimeOffset
				// constructor throw.
				var localNow = new DateTimeOffset(now.Ticks, TimeSpan.FromMinutes(timeZone));
				var offset = localNow.ToString("zzz");
				IEnumerable<ChangeStats> stats;
				// A days value of 0, which is also the default when absent, means last-hour stats.
				// Otherwise days and the offset string go to the daily query.
				if (days == 0)
				{
					stats = await this.changeStatsService.GetLastHourStatsAsync();
				}
				else
				{
					stats = await this.changeStatsService.GetDailyStatsAsync(days, offset);
				}

				// A null result leaves the request without a result, but the handler Id is still
				// set below.
				if (stats != null)
				{
					var statsResult = new statsReport
					{
						items = stats.Select(item => item.ToReportItem())
							.ToArray()
					};

					request.SetResult(statsResult);
				}

				request.SetHandlerId(this.Id);
			}
			else if (request.EntityType == this.rootType && request.Action.Equals("protectionStats", StringComparison.OrdinalIgnoreCase))
			{
				// A missing or non-string systemId reaches the service as null.
				request.Parameters.TryGetValue("systemId", out object onSystemId);
		
				var stats = await this.statsService.GetSystemObjectsAsync(onSystemId as string);

				request.SetResult(stats);
				request.SetHandlerId(this.Id);
			}
		}
		#endregion
	}
}
