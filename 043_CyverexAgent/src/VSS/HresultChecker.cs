/*
 * Turns HRESULT return values into exceptions, and the << operator lets callers wrap a native call
 * inline. A negative code throws through Marshal.ThrowExceptionForHR, and any other code is
 * returned unchanged so the caller can still inspect it.
 */
using System.Runtime.InteropServices;

namespace Cyverex.Agent.VSS
{
    public struct HresultChecker
    {
        private const int VSS_S_ASYNC_FINISHED = 0x0004230A;

        public static int operator <<(HresultChecker _, int hResult)
        {
            return Check(hResult);
        }

        public static int Check(int hResult)
        {
            if (hResult < 0
                && hResult != VSS_S_ASYNC_FINISHED)
            {
                Marshal.ThrowExceptionForHR(hResult);
            }

            return hResult;
        }
    }
}
