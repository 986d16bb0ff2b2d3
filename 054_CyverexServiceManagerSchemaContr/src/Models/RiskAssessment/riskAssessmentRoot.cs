/*
 * Singleton entity that groups arrays of risk alerts, alert rules, jobs and threat reports. They
 * use plain auto-properties instead of GetMember/SetMember accessors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.RiskAssessment;

public class riskAssessmentRoot : singletonEntity
{
    public riskAlert[] alerts { get; set; }

    public riskAssessmentAlertRule[] rules { get; set; }

    public riskAssessmentJob[] jobs { get; set; }

    public threatsReport[] reports { get; set; }
}
