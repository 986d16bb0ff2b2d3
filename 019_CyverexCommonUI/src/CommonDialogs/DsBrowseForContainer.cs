/*
 * Calls the Windows DsBrowseForContainerW function so the user can pick a directory container.
 * ShowSelectContainer fills in the browse info, preloads the current path, and writes the chosen
 * path back through its ref argument.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyverex.CommonUI.CommonDialogs
{
	public class DsBrowseForContainer
	{
		public enum BrowseStatus
		{
			BrowseError = -1,
			BrowseOk = 1,
			BrowseCancel = 2
		}

		public const int DSBI_NOBUTTONS = 0x0001;
		public const int DSBI_NOLINES = 0x0002;
		public const int DSBI_NOLINESATROOT = 0x0004;
		public const int DSBI_CHECKBOXES = 0x0100;
		public const int DSBI_NOROOT = 0x00010000;
		public const int DSBI_INCLUDEHIDDEN = 0x00020000;
		public const int DSBI_EXPANDONOPEN = 0x00040000;
		/// <summary>
		/// This value also includes the DSBI_NOROOT bit.
		/// </summary>
		public const int DSBI_ENTIREDIRECTORY = (0x00080000 | 0x00010000);
		public const int DSBI_RETURN_FORMAT = 0x00100000;
		public const int DSBI_HASCREDENTIALS = 0x00200000;
		public const int DSBI_IGNORETREATASLEAF = 0x00400000;
		public const int DSBI_SIMPLEAUTHENTICATE = 0x00800000;
		public const int DSBI_RETURNOBJECTCLASS = 0x01000000;
		public const int DSBI_DONTSIGNSEAL = 0x02000000;

		public const int ADS_FORMAT_WINDOWS = 1;

		[DllImport("dsuiext.dll", CharSet = CharSet.Unicode, EntryPoint = "DsBrowseForContainerW")]
		public static extern Int32 DsBrowseForContainerW(ref DsBrowseInfo info);

		/// <summary>
		/// Root defaults to "LDAP:". selectedContainer is overwritten only when the native call
		/// returns 1, and is left unchanged otherwise.
		/// </summary>
		public static bool ShowSelectContainer(string caption, string title, string root, bool showHidden, ref string selectedContainer, IntPtr MainHwnd)
		{
			var BInfo = new DsBrowseInfo();
			BInfo.Size = Marshal.SizeOf(typeof(DsBrowseInfo));
			// Matches the 1024-character path buffer built below.
			BInfo.PathSize = 1024;
			BInfo.Caption = caption;
			BInfo.Title = title;
			BInfo.OwnerHandle = MainHwnd;
			BInfo.ReturnFormat = ADS_FORMAT_WINDOWS;
			BInfo.Flags = 0;

			if (!string.IsNullOrWhiteSpace(selectedContainer))
				BInfo.Flags |= DSBI_EXPANDONOPEN;
			if (showHidden)
				BInfo.Flags |= DSBI_INCLUDEHIDDEN;

			BInfo.Flags |= DSBI_ENTIREDIRECTORY;
			BInfo.Root = root ?? "LDAP:";
			// The buffer is zero-filled, so the copied path is followed by NUL characters that end
			// it on the native side. For example, an 11-character path becomes a 1024-character
			// string ending in 1013 NULs. A path of 512 characters or more is not copied.
			char[] charInput = new char[1024];
			if (!string.IsNullOrWhiteSpace(selectedContainer) && selectedContainer.Length < 512)
			{
				int count = 0;
				foreach (var c in selectedContainer.ToCharArray())
				{
					charInput[count] = c;
					count++;
				}
			}

			BInfo.Path = new string(charInput);
			if (DsBrowseForContainerW(ref BInfo) == ADS_FORMAT_WINDOWS)
			{
				selectedContainer = BInfo.Path;
				return true;
			}
			else
				return false;
		}
	}
}
