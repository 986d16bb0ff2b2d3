using System;
using System.Runtime.InteropServices;

namespace Cyverex.CommonUI.CommonDialogs
{
	/// <summary>
	/// Where the directory object picker looks for objects.
	/// </summary>
	public enum DirectoryScope
	{
		Unknown,
		Computer,
		Workgroup,
		Domain,
		Enterprise,
		Forest,
		GlobalCatalog,
		Directory
	}

	/// <summary>
	/// DSBROWSEINFOW of dsclient.h, for DsBrowseForContainerW.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DsBrowseInfo
	{
		public int Size;
		public IntPtr OwnerHandle;
		public string Caption;
		public string Title;
		public string Root;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string Path;
		public int PathSize;
		public int Flags;
		public IntPtr Callback;
		public IntPtr CallbackParameter;
		public int ReturnFormat;
		public string UserName;
		public string Password;
		public string ObjectClass;
		public int ObjectClassSize;
	}
}

namespace ObjSel
{
	// Declarations of objsel.h, the directory object picker of the Windows SDK.

	[Flags]
	public enum DSOP_SCOPE_TYPE : uint
	{
		DSOP_SCOPE_TYPE_TARGET_COMPUTER = 0x00000001,
		DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN = 0x00000002,
		DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN = 0x00000004,
		DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN = 0x00000008,
		DSOP_SCOPE_TYPE_GLOBAL_CATALOG = 0x00000010,
		DSOP_SCOPE_TYPE_EXTERNAL_UPLEVEL_DOMAIN = 0x00000020,
		DSOP_SCOPE_TYPE_EXTERNAL_DOWNLEVEL_DOMAIN = 0x00000040,
		DSOP_SCOPE_TYPE_WORKGROUP = 0x00000080,
		DSOP_SCOPE_TYPE_USER_ENTERED_UPLEVEL_SCOPE = 0x00000100,
		DSOP_SCOPE_TYPE_USER_ENTERED_DOWNLEVEL_SCOPE = 0x00000200
	}

	[Flags]
	public enum DSOP_SCOPE_FLAG : uint
	{
		DSOP_SCOPE_FLAG_STARTING_SCOPE = 0x00000001,
		DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT = 0x00000002,
		DSOP_SCOPE_FLAG_WANT_PROVIDER_LDAP = 0x00000004,
		DSOP_SCOPE_FLAG_WANT_PROVIDER_GC = 0x00000008,
		DSOP_SCOPE_FLAG_WANT_SID_PATH = 0x00000010,
		DSOP_SCOPE_FLAG_WANT_DOWNLEVEL_BUILTIN_PATH = 0x00000020,
		DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS = 0x00000040,
		DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS = 0x00000080,
		DSOP_SCOPE_FLAG_DEFAULT_FILTER_COMPUTERS = 0x00000100,
		DSOP_SCOPE_FLAG_DEFAULT_FILTER_CONTACTS = 0x00000200
	}

	[Flags]
	public enum DSOP_FILTER : uint
	{
		DSOP_FILTER_INCLUDE_ADVANCED_VIEW = 0x00000001,
		DSOP_FILTER_USERS = 0x00000002,
		DSOP_FILTER_BUILTIN_GROUPS = 0x00000004,
		DSOP_FILTER_WELL_KNOWN_PRINCIPALS = 0x00000008,
		DSOP_FILTER_UNIVERSAL_GROUPS_DL = 0x00000010,
		DSOP_FILTER_UNIVERSAL_GROUPS_SE = 0x00000020,
		DSOP_FILTER_GLOBAL_GROUPS_DL = 0x00000040,
		DSOP_FILTER_GLOBAL_GROUPS_SE = 0x00000080,
		DSOP_FILTER_DOMAIN_LOCAL_GROUPS_DL = 0x00000100,
		DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE = 0x00000200,
		DSOP_FILTER_CONTACTS = 0x00000400,
		DSOP_FILTER_COMPUTERS = 0x00000800
	}

	[Flags]
	public enum DSOP_DOWNLEVEL_FILTER : uint
	{
		DSOP_DOWNLEVEL_FILTER_USERS = 0x80000001,
		DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS = 0x80000002,
		DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS = 0x80000004,
		DSOP_DOWNLEVEL_FILTER_COMPUTERS = 0x80000008,
		DSOP_DOWNLEVEL_FILTER_WORLD = 0x80000010,
		DSOP_DOWNLEVEL_FILTER_AUTHENTICATED_USER = 0x80000020,
		DSOP_DOWNLEVEL_FILTER_ANONYMOUS = 0x80000040,
		DSOP_DOWNLEVEL_FILTER_BATCH = 0x80000080,
		DSOP_DOWNLEVEL_FILTER_CREATOR_OWNER = 0x80000100,
		DSOP_DOWNLEVEL_FILTER_CREATOR_GROUP = 0x80000200,
		DSOP_DOWNLEVEL_FILTER_DIALUP = 0x80000400,
		DSOP_DOWNLEVEL_FILTER_INTERACTIVE = 0x80000800,
		DSOP_DOWNLEVEL_FILTER_NETWORK = 0x80001000,
		DSOP_DOWNLEVEL_FILTER_SERVICE = 0x80002000,
		DSOP_DOWNLEVEL_FILTER_SYSTEM = 0x80004000,
		DSOP_DOWNLEVEL_FILTER_EXCLUDE_BUILTIN_GROUPS = 0x80008000,
		DSOP_DOWNLEVEL_FILTER_TERMINAL_SERVER = 0x80010000,
		DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS = 0x80020000,
		DSOP_DOWNLEVEL_FILTER_LOCAL_SERVICE = 0x80040000,
		DSOP_DOWNLEVEL_FILTER_NETWORK_SERVICE = 0x80080000,
		DSOP_DOWNLEVEL_FILTER_REMOTE_LOGON = 0x80100000
	}

	[Flags]
	public enum DSOP_FLAG : uint
	{
		DSOP_FLAG_MULTISELECT = 0x00000001,
		DSOP_FLAG_SKIP_TARGET_COMPUTER_DC_CHECK = 0x00000002
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DSOP_UPLEVEL_FILTER_FLAGS
	{
		public DSOP_FILTER flBothModes;
		public DSOP_FILTER flMixedModeOnly;
		public DSOP_FILTER flNativeModeOnly;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DSOP_FILTER_FLAGS
	{
		public DSOP_UPLEVEL_FILTER_FLAGS Uplevel;
		public DSOP_DOWNLEVEL_FILTER flDownlevel;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DSOP_SCOPE_INIT_INFO
	{
		public uint cbSize;
		public DSOP_SCOPE_TYPE flType;
		public DSOP_SCOPE_FLAG flScope;
		public DSOP_FILTER_FLAGS FilterFlags;
		public string pwzDcName;
		public string pwzADsPath;
		public int hr;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DSOP_INIT_INFO
	{
		public uint cbSize;
		public string pwzTargetComputer;
		public uint cDsScopeInfos;
		public IntPtr aDsScopeInfos;
		public DSOP_FLAG flOptions;
		public uint cAttributesToFetch;
		public IntPtr apwzAttributeNames;
	}

	/// <summary>
	/// DSOP_INIT_INFO with its two arrays: setting them writes them to native memory and points Struct at them.
	/// The memory is freed with the object.
	/// </summary>
	public class _DSOP_INIT_INFO
	{
		public DSOP_INIT_INFO Struct;
		private DSOP_SCOPE_INIT_INFO[] _scopes;
		private string[] _attributeNames;
		private IntPtr _scopesMemory;
		private IntPtr _namesMemory;
		private IntPtr[] _nameStrings = new IntPtr[0];

		public DSOP_SCOPE_INIT_INFO[] aDsScopeInfos
		{
			get { return _scopes; }
			set
			{
				FreeScopes();
				_scopes = value ?? new DSOP_SCOPE_INIT_INFO[0];
				int size = Marshal.SizeOf(typeof(DSOP_SCOPE_INIT_INFO));
				_scopesMemory = Marshal.AllocHGlobal(size * Math.Max(_scopes.Length, 1));
				for (int i = 0; i < _scopes.Length; i++)
					Marshal.StructureToPtr(_scopes[i], _scopesMemory + i * size, false);
				Struct.cDsScopeInfos = (uint)_scopes.Length;
				Struct.aDsScopeInfos = _scopesMemory;
			}
		}

		public string[] apwzAttributeNames
		{
			get { return _attributeNames; }
			set
			{
				FreeNames();
				_attributeNames = value ?? new string[0];
				_nameStrings = new IntPtr[_attributeNames.Length];
				_namesMemory = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(_attributeNames.Length, 1));
				for (int i = 0; i < _attributeNames.Length; i++)
				{
					_nameStrings[i] = Marshal.StringToHGlobalUni(_attributeNames[i]);
					Marshal.WriteIntPtr(_namesMemory, i * IntPtr.Size, _nameStrings[i]);
				}
				Struct.cAttributesToFetch = (uint)_attributeNames.Length;
				Struct.apwzAttributeNames = _namesMemory;
			}
		}

		~_DSOP_INIT_INFO()
		{
			FreeScopes();
			FreeNames();
		}

		private void FreeScopes()
		{
			if (_scopesMemory == IntPtr.Zero)
				return;
			int size = Marshal.SizeOf(typeof(DSOP_SCOPE_INIT_INFO));
			for (int i = 0; i < _scopes.Length; i++)
				Marshal.DestroyStructure(_scopesMemory + i * size, typeof(DSOP_SCOPE_INIT_INFO));
			Marshal.FreeHGlobal(_scopesMemory);
			_scopesMemory = IntPtr.Zero;
		}

		private void FreeNames()
		{
			foreach (var str in _nameStrings)
				Marshal.FreeHGlobal(str);
			_nameStrings = new IntPtr[0];
			if (_namesMemory != IntPtr.Zero)
				Marshal.FreeHGlobal(_namesMemory);
			_namesMemory = IntPtr.Zero;
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DS_SELECTION
	{
		public string pwzName;
		public string pwzADsPath;
		public string pwzClass;
		public string pwzUPN;
		public IntPtr pvarFetchedAttributes;
		public DSOP_SCOPE_TYPE flScopeType;
	}

	/// <summary>
	/// DS_SELECTION_LIST read from the picker's native memory.
	/// </summary>
	public class _DS_SELECTION_LIST
	{
		public uint cItems;
		public uint cFetchedAttributes;
		public DS_SELECTION[] aDsSelection;

		public _DS_SELECTION_LIST(IntPtr ptr)
		{
			cItems = (uint)Marshal.ReadInt32(ptr);
			cFetchedAttributes = (uint)Marshal.ReadInt32(ptr, 4);
			aDsSelection = new DS_SELECTION[cItems];
			int size = Marshal.SizeOf(typeof(DS_SELECTION));
			for (int i = 0; i < cItems; i++)
				aDsSelection[i] = Marshal.PtrToStructure<DS_SELECTION>(ptr + 8 + i * size);
		}
	}

	[ComImport, Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDsObjectPicker
	{
		void Initialize(ref DSOP_INIT_INFO pInitInfo);

		[return: MarshalAs(UnmanagedType.Interface)]
		ObjIdl.IDataObject InvokeDialog(IntPtr hwndParent);
	}

	[ComImport, Guid("17d6ccd8-3b7b-11d2-b9e0-00c04fd8dbf7")]
	public class DsObjectPicker
	{
	}
}

namespace ObjIdl
{
	// Declarations of objidl.h used to read the picker's selection.

	public enum DVASPECT
	{
		DVASPECT_CONTENT = 1,
		DVASPECT_THUMBNAIL = 2,
		DVASPECT_ICON = 4,
		DVASPECT_DOCPRINT = 8
	}

	[Flags]
	public enum TYMED
	{
		TYMED_NULL = 0,
		TYMED_HGLOBAL = 1,
		TYMED_FILE = 2,
		TYMED_ISTREAM = 4,
		TYMED_ISTORAGE = 8,
		TYMED_GDI = 16,
		TYMED_MFPICT = 32,
		TYMED_ENHMF = 64
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct FORMATETC
	{
		public short cfFormat;
		public IntPtr ptd;
		public DVASPECT dwAspect;
		public int lindex;
		public TYMED tymed;
	}

	[StructLayout(LayoutKind.Explicit)]
	public struct STGMEDIUM_UNION
	{
		[FieldOffset(0)] public IntPtr hBitmap;
		[FieldOffset(0)] public IntPtr hMetaFilePict;
		[FieldOffset(0)] public IntPtr hEnhMetaFile;
		[FieldOffset(0)] public IntPtr hGlobal;
		[FieldOffset(0)] public IntPtr lpszFileName;
		[FieldOffset(0)] public IntPtr pstm;
		[FieldOffset(0)] public IntPtr pstg;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct STGMEDIUM
	{
		public TYMED tymed;
		public STGMEDIUM_UNION u;
		public IntPtr pUnkForRelease;
	}

	[ComImport, Guid("0000010e-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDataObject
	{
		void GetData(ref FORMATETC pformatetcIn, out STGMEDIUM pmedium);
		void GetDataHere(ref FORMATETC pformatetc, ref STGMEDIUM pmedium);
		[PreserveSig] int QueryGetData(ref FORMATETC pformatetc);
		[PreserveSig] int GetCanonicalFormatEtc(ref FORMATETC pformatectIn, out FORMATETC pformatetcOut);
		void SetData(ref FORMATETC pformatetc, ref STGMEDIUM pmedium, [MarshalAs(UnmanagedType.Bool)] bool fRelease);
		IntPtr EnumFormatEtc(int dwDirection);
		int DAdvise(ref FORMATETC pformatetc, int advf, IntPtr pAdvSink);
		void DUnadvise(int dwConnection);
		IntPtr EnumDAdvise();
	}

	public static class Ole2
	{
		[DllImport("ole32.dll")]
		public static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);
	}
}
