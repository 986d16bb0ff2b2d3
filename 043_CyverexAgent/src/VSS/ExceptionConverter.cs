/*
 * Turns COM exceptions carrying VssErrorCode HRESULTs into VssException objects with readable
 * text, and passes other COM exceptions through unchanged. The message is the first non-null of
 * three sources: the VSS message resource file, the system message table, then the enum member
 * name. The resource module is loaded as image resource data when first needed, and its handle is
 * kept in a static field for later calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.Agent.VSS.Native;

namespace Cyverex.Agent.VSS
{
    public class ExceptionConverter
    {
        private enum FORMAT_MESSAGE : uint
        {
            ALLOCATE_BUFFER = 0x00000100,
            IGNORE_INSERTS = 0x00000200,
            FROM_SYSTEM = 0x00001000,
            ARGUMENT_ARRAY = 0x00002000,
            FROM_HMODULE = 0x00000800,
            FROM_STRING = 0x00000400,
        }

        private const string VSS_RES_MODULE = @"%SystemRoot%\System32\en-US\vsstrace.dll.mui";
        /// <summary>
        /// Zero means not loaded yet or the last load failed, so a failed load is tried again on
        /// the next call.
        /// </summary>
        private static IntPtr HModule = IntPtr.Zero;
        private const int LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        private const int LOAD_LIBRARY_AS_IMAGE_RESOURCE = 0x20;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(
           string lpFileName,
           IntPtr hReservedNull,
           int dwFlags);

        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern int FormatMessage(
                        FORMAT_MESSAGE dwFlags,
                        IntPtr lpSource,
                        int dwMessageId,
                        uint dwLanguageId,
                        StringBuilder msgOut,
                        int nSize,
                        IntPtr Arguments);

        public static void ThrowConverted(COMException ex)
        {
            // Convert returns the same COMException for codes outside VssErrorCode, so throwing it
            // here replaces its stack trace with one starting at this method.
            throw Convert(ex);
        }

        public static Exception Convert(COMException comEx)
        {
            if (Enum.IsDefined(typeof(VssErrorCode), comEx.HResult))
            {
                return new VssException(
                    GetVssErrorString(comEx.HResult) ??
                    GetSystemErrorString(comEx.HResult) ??
                    GetDefaultVssError(comEx.HResult), comEx);
            }

            return comEx;
        }

        public static string GetVssErrorString(int error)
        {
            var module = GetVssResourceModule();
            if (module == IntPtr.Zero)
            {
                return null;
            }

            return FormatMessage(module, error);
        }

        public static string GetSystemErrorString(int error)
        {
            return FormatMessage(IntPtr.Zero, error);
        }

        internal static string FormatMessage(IntPtr hmodule, int error)
        {
            try
            {
                // A zero handle means there is no module, so the text is looked up in the system
                // message table instead.
                var flag =
                    hmodule != IntPtr.Zero ?
                    FORMAT_MESSAGE.FROM_HMODULE :
                    FORMAT_MESSAGE.FROM_SYSTEM;
                var sb = new StringBuilder(256);
                // IGNORE_INSERTS keeps placeholders such as %1 as literal text, because no
                // argument array is passed. Language 0 lets Windows pick the default language. A
                // message longer than the 256-character buffer makes the call return 0, which
                // gives null.
                var length = FormatMessage(
                    FORMAT_MESSAGE.IGNORE_INSERTS | flag,
                    hmodule,
                    error,
                    0,
                    sb,
                    sb.Capacity,
                    IntPtr.Zero);

                // Trim drops the trailing line break that message text usually ends with.
                return length > 0 ? sb.ToString().Trim() : null;
            }
            catch (Exception)
            {
                //the create of specific error message was failed
            }

            return null;
        }

        public static string GetDefaultVssError(int error)
        {
            if (Enum.IsDefined(typeof(VssErrorCode), error))
            {
                // The text is the enum member's name, so this fallback never yields null for a
                // code that passed the check in Convert.
                return $"{(VssErrorCode)error}";
            }

            return null;
        }

        private static IntPtr GetVssResourceModule()
        {
            if (HModule == IntPtr.Zero)
            {
                HModule = LoadLibraryEx(Environment.ExpandEnvironmentVariables(VSS_RES_MODULE), IntPtr.Zero, LOAD_LIBRARY_AS_IMAGE_RESOURCE);
            }

            return HModule;
        }
    }
}
