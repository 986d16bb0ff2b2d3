/*
 * Holds the outcome of one risk check: the matching alert, its rules, its target, remediation text
 * and exclusions. The alert-derived properties read Alert each time, so they follow whichever
 * alert is currently assigned.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.RiskAssessment
{
    public class ThreatCheckResult
    {
      public string AlertId { get; set; }

      /// <summary>
      /// With no alert, Exists is false and both RuleId and Subject return null.
      /// </summary>
      public string RuleId => Alert?.ruleId;

      public EffectiveAlertRule EffectiveRule { get; set; }

      public riskAssessmentAlertRule RiskRule { get; set; }

      public riskAlert Alert { get; set; }

      public bool Exists => Alert != null;

      public string Subject => Alert?.subject;

      public string RemediationDescription { get; set; }
      public softLink TargetObject { get; set; }
      public softLink TargetSystem { get; set; }

      public bool TargetExcluded { get; set; }

      /// <summary>
      /// The pattern also fails on a null Alert, so all three flags are false then.
      /// </summary>
      public bool Resolved => Alert is riskAlert { status: alertStatus.resolved };
      public bool Dismissed => Alert is riskAlert { status: alertStatus.dismissed };
      public bool Open => Alert is riskAlert { status: alertStatus.@new };
      public IEnumerable<riskExclusionItem> ExcludedItems { get; set; }
    }
}
