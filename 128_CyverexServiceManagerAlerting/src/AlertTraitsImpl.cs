using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Jobs;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.Alerting;

/// <summary>
///   Job traits implementation for alert processing. Binds the generic
///   <see cref="JobTraitsImpl{TJob,THistoryRecord,TActionRecord}" /> pipeline to the alerting
///   request URL (<see cref="GraphPath.AlertRules" />).
/// </summary>
public class AlertTraitsImpl : JobTraitsImpl<alertRule, alertingRecord, actionRecord>
{
  /// <summary>
  ///   Initializes a new instance of the <see cref="AlertTraitsImpl" /> class.
  /// </summary>
  /// <param name="logger">Logger instance.</param>
  /// <param name="requestService">Request service.</param>
  /// <param name="annotationService">Annotation service.</param>
  /// <param name="jobExecStatsService">Job execution stats service.</param>
  /// <param name="schema">Schema service.</param>
  public AlertTraitsImpl (
    ILog logger,
    IRequestService requestService,
    IAnnotationService annotationService,
    IJobExecStatsService jobExecStatsService,
    ISchema schema
  ) : base (
    logger,
    requestService,
    annotationService,
    jobExecStatsService,
    schema)
  {
    // override job path to alert path (for the requests and queries)
    jobPath = GraphPath.AlertRules;
  }
}
