using System;
using System.Runtime.InteropServices;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The paths of the user's Windows known folders (SHGetKnownFolderPath, by the folders' published ids).
    /// </summary>
    public static class KnownFolders
    {
        private static readonly Guid[] FolderIds =
        {
            new Guid("56784854-C6CB-462B-8169-88E350ACB882"), // Contacts
            new Guid("374DE290-123F-4565-9164-39C4925E467B"), // Downloads
            new Guid("1777F761-68AD-4D8A-87BD-30B759FA33DD"), // Favorites
            new Guid("BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968"), // Links
            new Guid("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4"), // SavedGames
            new Guid("7D1D3A04-DEBB-4115-95CF-2F29DA2920DA"), // SavedSearches
        };

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
        private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken);

        public static string GetPath(KnownFolder knownFolder)
        {
            return SHGetKnownFolderPath(FolderIds[(int)knownFolder], 0, IntPtr.Zero);
        }
    }
}
