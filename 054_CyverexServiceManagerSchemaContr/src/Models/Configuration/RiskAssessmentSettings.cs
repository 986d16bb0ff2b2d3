/*
 * Component settings for risk assessment: ReadOnly version and update-status fields plus tunable
 * limits for detection rules and evidence collection. The constructor sets the object type, and
 * the DataAnnotations Range attributes bound three of the limits wherever validation runs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class riskAssessmentSettings : componentSettings
  {
    public riskAssessmentSettings()
    {
      this.SetObjectType("cyverex.graph.riskAssessmentSettings");
    }

    [ReadOnly]
    public string componentVersion
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [ReadOnly]
    public DateTime? lastUpdateTime
    {
      get => GetMember<DateTime?>();
      set => SetMember(value);
    }

    [ReadOnly]
    public DateTime? lastCheckUpdateTime
    {
      get => GetMember<DateTime?>();
      set => SetMember(value);
    }

    [ReadOnly]
    public executionState updateState
    {
      get => GetMember<executionState>();
      set => SetMember(value);
    }

    /// <summary>
    /// Unlike the three limits below, this one carries no Range, so zero or negative values are not
    /// bounded here.
    /// </summary>
    public int detectionRuleMaxResultCount
    {
      get => GetMember<int>();
      set => SetMember(value);
    }

    /// <summary>
    /// Accepts 1 through 32 inclusive when validated; 0 or 33 fails.
    /// </summary>
    [Range(1, 32)]
    public int detectionRuleParallelismDegree
    {
      get => GetMember<int>();
      set => SetMember(value);
    }

    /// <summary>
    /// Both evidence limits accept 1 through 1000 inclusive.
    /// </summary>
    [Range(1, 1000)]
    public int evidenceMaxObjectCount
    {
      get => GetMember<int>();
      set => SetMember(value);
    }

    [Range(1, 1000)]
    public int evidenceMaxCollectionLength
    {
      get => GetMember<int>();
      set => SetMember(value);
    }
  }
}
