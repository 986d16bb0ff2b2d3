using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Cyverex.Agent.ForestRecovery.Common.Native;

/// <summary>
/// A Win32 error code as the native APIs return it (NetApi32, WNet, LSA); zero is success.
/// One int field, so it can stand as the return type of a P/Invoke declaration.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct Win32Error : IEquatable<Win32Error>
{
    public const int ERROR_SUCCESS = 0;
    public const int NO_ERROR = 0;
    public const int SUCCESS = 0;
    public const int ERROR_ALREADY_ASSIGNED = 85;
    public const int ERROR_NO_MORE_ITEMS = 259;
    public const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
    public const int ERROR_DS_NO_RIDS_ALLOCATED = 8208;

    private readonly int value;

    public Win32Error(int value)
    {
        this.value = value;
    }

    /// <summary>
    /// Throws a Win32Exception for the calling thread's last Win32 error, if there is one.
    /// </summary>
    public static void ThrowLastError()
    {
        var error = Marshal.GetLastWin32Error();
        if (error != ERROR_SUCCESS)
            throw new Win32Exception(error);
    }

    public static implicit operator Win32Error(int value) => new Win32Error(value);

    public static explicit operator int(Win32Error error) => error.value;

    public static bool operator ==(Win32Error left, Win32Error right) => left.value == right.value;

    public static bool operator !=(Win32Error left, Win32Error right) => left.value != right.value;

    public bool Equals(Win32Error other) => value == other.value;

    public override bool Equals(object? obj) => obj is Win32Error other && Equals(other);

    public override int GetHashCode() => value;

    public override string ToString() => new Win32Exception(value).Message;
}
