/*
 * A count-prefixed uint address array whose length SizeIs ties to AddrCount.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public struct IP4_ARRAY
    {
        public uint AddrCount;
        [SizeIs("AddrCount")] public uint[] AddrArray;
    }
}
