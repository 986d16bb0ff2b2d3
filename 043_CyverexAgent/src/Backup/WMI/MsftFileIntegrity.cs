using System.Management;
using static Cyverex.Agent.Backup.WMIError.WmiError;

namespace Cyverex.Agent.Backup.WMI;

/// <summary>
/// Represents an interface for managing File Integrity using Microsoft's Storage Management API.
/// </summary>
public class MsftFileIntegrity : WmiStorage
{
    /// <summary>
    /// Holds the class object rather than an instance, because Set and Get are static methods of
    /// MSFT_FileIntegrity.
    /// </summary>
    private ManagementObject _fileIntegrity;

    public MsftFileIntegrity()
    {
        _fileIntegrity = new ManagementClass(new ManagementPath { ClassName = "MSFT_FileIntegrity", NamespacePath = @"Root\Microsoft\Windows\Storage" });
    }

    /// <summary>
    /// Sets the file integrity checksum, content checksums and known good content checksum values for a specified file path.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <param name="enable">Enables the file integrity feature for the specified file. This is a mandatory parameter.</param>
    /// <param name="enforce">This parameter indicates to fail operations on corrupted content.</param>
    public void Set(string path, bool enable = true, bool enforce = true)
    {
        // Arguments go by position, so their order must match the method signature: file name,
        // enable, enforce.
        ThrowOnError((uint)_fileIntegrity.InvokeMethod("Set", new object[] { path, enable, enforce }));
    }

    /// <summary>
    /// Gets the integrity settings for the specified file path.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <returns>Enabled and Enforced properties</returns>
    public (bool, bool) Get(string path)
    {
        // Uses named parameters here because the result comes back in an output object,
        // FileIntegrity, and not only as a return code.
        var p = _fileIntegrity.GetMethodParameters("Get");
        p["FileName"] = path;

        var r = _fileIntegrity.InvokeMethod("Get", p, null);
        // Checked before reading FileIntegrity, because on failure that output may be absent.
        ThrowOnError((uint)r["ReturnValue"]);

        var integrity = r["FileIntegrity"] as ManagementBaseObject;
        // Enabled and Enforced are cast directly, so a null property throws.
        var enabled = (bool)integrity["Enabled"];
        var enforced = (bool)integrity["Enforced"];

        return (enabled, enforced);
    }

    protected override void Dispose(bool disposing)
    {
        // After disposal the field is null, and any later Set or Get throws a
        // NullReferenceException.
        _fileIntegrity?.Dispose();
        _fileIntegrity = null;
    }
}
