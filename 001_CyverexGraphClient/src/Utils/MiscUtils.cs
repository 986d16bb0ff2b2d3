/*
 * Copies a SecureString's characters into an ordinary managed string by marshaling them into
 * unmanaged memory, reading them back, then zeroing and freeing that memory.
 */
using System;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Cyverex.Graph.Client.Utils
{
    /// <summary>
    /// Utils class to hold random methods
    /// </summary>
    internal static class MiscUtils
    {
        public static string GetFromSecureString(SecureString secureString)
        {
            ExceptionHelper.CheckArgumentNotNull(secureString, "secureString");
            char[] charArray = new char[secureString.Length];
            System.IntPtr bstr = System.IntPtr.Zero;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The work runs in a finally block of a constrained region, so a thread abort
                // cannot cut in between allocating the unmanaged copy and storing its pointer in
                // bstr.
                try
                {
                }
                finally
                {
                    bstr = Marshal.SecureStringToCoTaskMemUnicode(secureString);
                    for (int i = 0; i < secureString.Length; i++)
                    {
                        // Each UTF-16 char takes two bytes, so char i sits at byte offset i*2,
                        // giving offsets 0, 2 and 4 for length 3.
                        charArray[i] = (char)(Marshal.ReadInt16(bstr, i * 2));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceError("Failed: {0}", ex);
                throw;
            }
            finally
            {
                if (System.IntPtr.Zero != bstr)
                {
                    Marshal.ZeroFreeCoTaskMemUnicode(bstr);
                }
            }

            return new string(charArray);
        }
    }
}
