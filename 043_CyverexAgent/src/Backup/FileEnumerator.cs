using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.Agent.VSS.Native;

namespace Cyverex.Agent.Backup;

/// <summary>
/// One file or folder found by FileEnumerator; FinalPath is where a reparse point leads.
/// </summary>
public class FileEnumInfo
{
    public string FullPath { get; set; }
    public string FinalPath { get; set; }
    public ulong Size { get; set; }
    public bool IsDirectory { get; set; }
    public bool IsReparsePoint { get; set; }
    public bool IsSymbolicLink { get; set; }

    public override string ToString()
    {
        return $"{FullPath} Size: {Size} Directory: {IsDirectory} Reparse: {IsReparsePoint} Final: {FinalPath}";
    }
}

/// <summary>
/// Walks folders the way the VSS writers' file specifications name them (a folder, a wildcard
/// specification, recursive or not), including snapshot device paths, without following reparse
/// points into other folders.
/// </summary>
public static class FileEnumerator
{
    /// <summary>
    /// The files matching fileSpec under path, and with recursive those of every subfolder, plus
    /// the subfolders themselves (IsDirectory set). A missing folder gives nothing.
    /// </summary>
    public static IEnumerable<FileEnumInfo> EnumFiles(string path, string fileSpec, bool recursive)
    {
        if (!Directory.Exists(path))
        {
            yield break;
        }
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            AttributesToSkip = 0,
            IgnoreInaccessible = true,
            MatchType = MatchType.Win32
        };
        foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos(string.IsNullOrEmpty(fileSpec) ? "*" : fileSpec, options))
        {
            yield return ToInfo(entry);
        }
    }

    /// <summary>
    /// The full paths of the folders matching fileSpec under path.
    /// </summary>
    public static IEnumerable<string> EnumDirectories(string path, string fileSpec, bool recursive)
    {
        if (!Directory.Exists(path))
        {
            return Enumerable.Empty<string>();
        }
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            AttributesToSkip = 0,
            IgnoreInaccessible = true,
            MatchType = MatchType.Win32
        };
        return Directory.EnumerateDirectories(path, string.IsNullOrEmpty(fileSpec) ? "*" : fileSpec, options);
    }

    /// <summary>
    /// Where the path leads after every link is followed; the path itself when it is no link.
    /// </summary>
    public static string GetFinalPath(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return info.ResolveLinkTarget(true)?.FullName ?? info.FullName;
    }

    /// <summary>
    /// A new file (replacing an existing one) for writing, with its folder created first.
    /// </summary>
    public static Stream CreateFileStream(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    private static FileEnumInfo ToInfo(FileSystemInfo entry)
    {
        var isReparsePoint = entry.Attributes.HasFlag(FileAttributes.ReparsePoint);
        var isSymbolicLink = entry.LinkTarget != null;
        return new FileEnumInfo
        {
            FullPath = entry.FullName,
            FinalPath = isReparsePoint ? (entry.ResolveLinkTarget(true)?.FullName ?? entry.FullName) : entry.FullName,
            Size = entry is FileInfo file ? (ulong)file.Length : 0,
            IsDirectory = entry is DirectoryInfo,
            IsReparsePoint = isReparsePoint,
            IsSymbolicLink = isSymbolicLink
        };
    }
}

public static class FileAttribute
{
    public static bool IsReparsePoint(string path)
    {
        return (File.Exists(path) || Directory.Exists(path)) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
    }

    public static bool IsDirectory(string path)
    {
        return Directory.Exists(path);
    }
}

/// <summary>
/// Volume paths: the volume (mount point or \\?\Volume{...}\ name) a path lies on and the folders a
/// volume is mounted at, through kernel32 on Windows; elsewhere the path's root.
/// </summary>
public static class VolumePathExtensions
{
    private const string VolumeDevicePrefix = @"\\?\Volume{";

    public static string GetVolumePath(this string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Path.GetPathRoot(path) ?? path;
        }
        var volume = new StringBuilder(1024);
        if (!GetVolumePathName(path, volume, (uint)volume.Capacity))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), $"GetVolumePathName({path})");
        }
        return volume.ToString();
    }

    public static string GetVolumePath(this VssFileDesc fileDesc)
    {
        return fileDesc.GetFilePath().GetVolumePath();
    }

    public static bool IsVolumeDeviceName(this string path)
    {
        return path.StartsWith(VolumeDevicePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The drive letters and folders the volume is mounted at.
    /// </summary>
    public static IEnumerable<string> GetMountPoints(this string volumeName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Enumerable.Empty<string>();
        }
        var buffer = new char[4096];
        if (!GetVolumePathNamesForVolumeName(volumeName, buffer, (uint)buffer.Length, out var length))
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), $"GetVolumePathNamesForVolumeName({volumeName})");
        }
        return new string(buffer, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, uint bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNamesForVolumeName(string volumeName, [Out] char[] volumePathNames, uint bufferLength, out uint returnLength);
}
