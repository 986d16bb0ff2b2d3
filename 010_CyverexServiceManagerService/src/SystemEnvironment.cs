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
  }
}
