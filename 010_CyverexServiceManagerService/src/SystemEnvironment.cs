using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Common;
using DeviceId;
using log4net;
using System;

namespace Cyverex.ServiceManager.Service
{
  public partial class SystemEnvironment : ISystemEnvironment
  {
    public SystemEnvironment(ILog logger)
    {
      // Values are read once at construction and stay fixed for the object's lifetime.
      Init(logger);
    }

    public string HostName { get; private set; }

    public string SystemId { get; private set; }

    public Version OsVersion { get; private set; }

    private void Init(ILog logger)
    {
      this.HostName = DnsHelper.GetLocalName();
      this.OsVersion = Environment.OSVersion.Version;
      // GetSystemId receives the logger so it can report problems while building the identifier.
      this.SystemId = GetSystemId(logger);
    }

    /// <summary>
    /// The machine name and the MAC addresses of the wired adapters, hashed into one id that stays the
    /// same from start to start; the plain machine name when they cannot be read.
    /// </summary>
    private static string GetSystemId(ILog logger)
    {
      try
      {
        return new DeviceIdBuilder().AddMachineName().AddMacAddress(excludeWireless: true).ToString();
      }
      catch (Exception ex)
      {
        logger.Warn("Unable to build the system id, the machine name is used instead", ex);
        return Environment.MachineName;
      }
    }
  }
}
