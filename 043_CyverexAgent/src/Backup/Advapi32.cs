/*
 * Declares P/Invoke entry points into Advapi32.dll that read and write file security descriptors
 * and turn a security descriptor string into a binary descriptor. SetLastError is set on each one,
 * so after a call the caller can read the Win32 error through Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace Cyverex.Agent.Backup;

public static class Advapi32
{
    [DllImport("Advapi32.dll", SetLastError = true, EntryPoint = "SetFileSecurity")]
    public static extern void SetFileSecurity(string path, int type_of_sd, IntPtr sd);

    [DllImport("Advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptor", SetLastError = true
        )]
    public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
        [In] string StringSecurityDescriptor,
        uint StringSDRevision,
        out IntPtr SecurityDescriptor,
        out UIntPtr SecurityDescriptorSize);

    [DllImport("Advapi32.dll", SetLastError = true)]
    public static extern bool GetFileSecurity(
      string FileName,
      uint RequestedInformation,
      IntPtr pSecurityDescriptor,
      uint nLength,
      out uint nLengthNeeded);
}
