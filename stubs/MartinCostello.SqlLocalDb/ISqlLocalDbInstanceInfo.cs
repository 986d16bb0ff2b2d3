// Stand-in for MartinCostello.SqlLocalDb's instance and version descriptions (the package is not served here).
using System;

namespace MartinCostello.SqlLocalDb;

public interface ISqlLocalDbInstanceInfo
{
    bool ConfigurationCorrupt { get; }
    bool Exists { get; }
    bool IsAutomatic { get; }
    bool IsRunning { get; }
    bool IsShared { get; }
    DateTime LastStartTimeUtc { get; }
    Version? LocalDbVersion { get; }
    string Name { get; }
    string NamedPipe { get; }
    string OwnerSid { get; }
    string SharedName { get; }
}

public interface ISqlLocalDbVersionInfo
{
    bool Exists { get; }
    string Name { get; }
    Version Version { get; }
}
