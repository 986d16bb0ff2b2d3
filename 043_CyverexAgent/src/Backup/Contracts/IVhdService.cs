namespace Cyverex.Agent.Backup.Contracts;

/// <summary>
/// A helping service for VHD files handling
/// </summary>
public interface IVhdService : IDisposable
{
    /// <summary>
    /// Absolute path to vhd(x) file
    /// </summary>
    string VhdPath { get; }
    /// <summary>
    /// Helping directory, used to save vmdk files, dynamically expanding, etc.
    /// </summary>
    string WorkingDirectory { get; set; }
    /// <summary>
    /// Creates new VHD
    /// </summary>
    string CreateVhd(string path, ulong size, string label, bool compress);
    /// <summary>
    /// Creates differential VHD(x)
    /// </summary>
    string CreateDifferentialVhd(string path, string basePath);
    /// <summary>
    /// Opens assign path
    /// </summary>
    /// <param name="path">VHD(x) path</param>
    string OpenVhd(string path);
    /// <summary>
    /// Mounts vhd to a directory
    /// </summary>
    void SetAccessPath(string accessPath);
    /// <summary>
    /// Returns an array of path that have access to vhd(x)
    /// </summary>
    string[] AccessPath { get; }
    /// <summary>
    /// Returns current size of vhd(x) file
    /// </summary>
    long GetSize();
    /// <summary>
    /// Detaches vhd(x) from instance
    /// </summary>
    void Close();
    /// <summary>
    /// Deletes vhd(x) file
    /// </summary>
    void Delete();
    /// <summary>
    /// Compacts vhd(x) file
    /// </summary>
    void Compact();
}
