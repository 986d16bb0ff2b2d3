/*
 * Component settings for product updates: System-marked status, version, release-note, package,
 * schedule and history fields alongside user-editable folders, the new-version action and
 * availability schedules. The constructor sets the object type through the SetObjectType
 * extension, and each property reads and writes the member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class productUpdateSettings : componentSettings
  {
    public productUpdateSettings()
    {
      this.SetObjectType("cyverex.graph.productUpdateSettings");
    }

    [System]
    public productUpdateStatus updateStatus
    {
      get => GetMember<productUpdateStatus>();
      set => SetMember(value);
    }

    [System]
    public string currentVersion
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    public string availableVersion
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    public string whatsNew
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    public string whatsNewLink
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [System]
    public string packagePath
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    /// <summary>
    /// downloadFolder, installationLogsFolder, newVersionAction and availability carry no System
    /// attribute, unlike the status and version fields.
    /// </summary>
    public string downloadFolder
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public string installationLogsFolder
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public productUpdateNewVersionAction newVersionAction
    {
      get => GetMember<productUpdateNewVersionAction>();
      set => SetMember(value);
    }

    /// <summary>
    /// Nullable, so an unscheduled state is distinct from any set time; lastCheckUpdateTime below
    /// is non-nullable.
    /// </summary>
    [System]
    public DateTime? scheduledAt
    {
      get => GetMember<DateTime?>();
      set => SetMember(value);
    }

    /// <summary>
    /// Keeps past productInstallationJob records for this component.
    /// </summary>
    [System]
    public productInstallationJob[] installationHistory
    {
      get => GetMember<productInstallationJob[]>();
      set => SetMember(value);
    }

    public availabilitySchedule[] availability 
    {
      get => GetMember<availabilitySchedule[]>();
      set => SetMember(value);
    }

    [System]
    public DateTime lastCheckUpdateTime
    {
      get => GetMember<DateTime>();
      set => SetMember(value);
    }
  }
}
