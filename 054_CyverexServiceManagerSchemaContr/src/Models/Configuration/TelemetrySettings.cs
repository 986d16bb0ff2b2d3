/*
 * Component settings for telemetry with ReadOnly version and last-update fields plus an enabled
 * switch and a path; DefaultCategory files it under Advanced, and the constructor sets the object
 * type.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  [DefaultCategory("ServiceSettingType", "Advanced")]
  public class telemetrySettings : componentSettings
  {
    public telemetrySettings()
    {
      this.SetObjectType("cyverex.graph.telemetrySettings");
    }

    [ReadOnly]
    public string componentVersion
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    /// <summary>
    /// Non-nullable here, while riskAssessmentSettings uses DateTime? for its lastUpdateTime.
    /// </summary>
    [ReadOnly]
    public DateTime lastUpdateTime
    {
      get => GetMember<DateTime>();
      set => SetMember(value);
    }

    public bool enabled
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    public string path
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
  }
}
