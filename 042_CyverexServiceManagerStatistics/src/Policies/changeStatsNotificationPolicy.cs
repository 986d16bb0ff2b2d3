/*
 * After a batch completes, feeds newly created history records into the change stats service and
 * then has the change states monitor update. Only nested create requests on the historyRecord type
 * count. Of those, only creates the batch response does not mark as failed contribute their
 * created item.
 */
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using Cyverex.ServiceManager.Statistics.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics.Policies
{
	internal sealed class ChangeStatsNotificationPolicy : Policy.Contracts.Policy
	{
		#region Private data members

		private readonly IEdmEntityType recordType;
		private readonly IChangeStatsService changeStatsService;
		private readonly IChangeStatesMonitor changeStatesMonitor;

		#endregion

		#region Constructors

		/// <summary>
		/// Returns a <see cref="ChangeStatsNotificationPolicy"/>.
		/// </summary>
		public ChangeStatsNotificationPolicy(ILog logger,
			IChangeStatesMonitor changeStatesMonitor,
			IChangeStatsService changeStatsService,
			Schema.Contracts.ISchema schema)
			: base(logger, PolicyType.PreProvider, BuiltinPolicyId.ChangeStatsNotification)
		{
			this.recordType = schema.GetEntityType("cyverex.graph.historyRecord");

			this.changeStatsService = changeStatsService;
			this.changeStatesMonitor = changeStatesMonitor;
		}

		#endregion

		#region Public methods

		public override async Task PostBatchAsync(BatchRequest request)
		{
			var requests = request.NestedRequests.Where(inner => inner.EntityType == this.recordType && inner.Type == RequestType.Create);
			// The service and monitor are called whenever such a create was present, even if every
			// one failed and items is empty.
			if (requests.Any())
			{
				// Get the list of items we need to update from the successful create requests.
				var items = requests
					.Where(inner => !request.GetResponse().IsNestedFailed(inner.Id))
					.OfType<CreateRequest>()
					.Select(inner => inner.GetResponse().Item)
					.ToArray();

				// These calls are awaited in order, so the monitor update starts only after the
				// stats service has finished.
				await this.changeStatsService.UpdateAsync(items);
				await this.changeStatesMonitor.UpdateAsync();
			}
		}
		#endregion
	}
}
