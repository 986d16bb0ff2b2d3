// Stand-in for MartinCostello.SqlLocalDb's SqlLocalDbApi (the package is not served here).
// SQL Server LocalDB exists only on Windows: this stand-in finds no installed LocalDB version and no
// instance, and every call that would start, stop, create, share or delete an instance fails with
// PlatformNotSupportedException, the way a machine without LocalDB answers.
using System;
using System.Collections.Generic;
using System.IO;

namespace MartinCostello.SqlLocalDb;

public sealed class SqlLocalDbApi : IDisposable
{
    private const string NotInstalled = "SQL Server LocalDB is not installed; it exists only on Windows.";

    /// <summary>Names of the installed LocalDB versions: none here.</summary>
    public IReadOnlyList<string> Versions => Array.Empty<string>();

    /// <summary>The folder in which LocalDB keeps its instances for the current user.</summary>
    public static string GetInstancesFolderPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "Microsoft SQL Server Local DB",
            "Instances");
    }

    /// <summary>The installed LocalDB versions: none here.</summary>
    public IReadOnlyList<ISqlLocalDbVersionInfo> GetVersions() => Array.Empty<ISqlLocalDbVersionInfo>();

    /// <summary>Information about the named instance, which never exists here.</summary>
    public ISqlLocalDbInstanceInfo GetInstanceInfo(string instanceName)
    {
        ArgumentNullException.ThrowIfNull(instanceName);
        return new MissingInstanceInfo(instanceName);
    }

    public ISqlLocalDbInstanceInfo GetOrCreateInstance(string instanceName) => throw new PlatformNotSupportedException(NotInstalled);

    public string StartInstance(string instanceName) => throw new PlatformNotSupportedException(NotInstalled);

    public void StopInstance(string instanceName) => throw new PlatformNotSupportedException(NotInstalled);

    public void ShareInstance(string instanceName, string sharedInstanceName) => throw new PlatformNotSupportedException(NotInstalled);

    public void DeleteInstance(string instanceName, bool deleteFiles) => throw new PlatformNotSupportedException(NotInstalled);

    public void Dispose()
    {
    }

    private sealed class MissingInstanceInfo : ISqlLocalDbInstanceInfo
    {
        public MissingInstanceInfo(string name) => Name = name;

        public bool ConfigurationCorrupt => false;
        public bool Exists => false;
        public bool IsAutomatic => false;
        public bool IsRunning => false;
        public bool IsShared => false;
        public DateTime LastStartTimeUtc => DateTime.MinValue;
        public Version? LocalDbVersion => null;
        public string Name { get; }
        public string NamedPipe => string.Empty;
        public string OwnerSid => string.Empty;
        public string SharedName => string.Empty;
    }
}
