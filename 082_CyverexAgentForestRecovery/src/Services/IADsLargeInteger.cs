/*
 * A COM dual interface that exposes a 64-bit integer as two 32-bit halves.
 */
using System.Runtime.InteropServices;

namespace Cyverex.Agent.ForestRecovery.Services;

[Guid("9068270B-0939-11D1-8BE1-00C04FD8D503")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
public interface IADsLargeInteger
{
    int HighPart { get; set; }

    int LowPart { get; set; }
}
