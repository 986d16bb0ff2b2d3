/*
 * Wraps the Windows directory object picker COM dialog as a WinForms CommonDialog. Callers add
 * scopes with AddScope, which appends one DSOP_SCOPE_INIT_INFO per call. When the dialog is shown,
 * RunDialog builds the init info from those scopes and lets PreInitCallback and PostInitCallback
 * handlers inspect it or cancel. It then invokes the picker and reads the selection list from the
 * returned data object. Each picked item becomes a DirectoryObjectSelection, which keeps the
 * fetched objectSID and mail values and maps the picker's scope type back to DirectoryScope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using ObjSel;
using ObjIdl;

using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace Cyverex.CommonUI.CommonDialogs
{
	public class DirectoryObjectDialog : CommonDialog
	{
		/// <summary>
		/// Null until a run completes with a selection; each later successful run replaces the
		/// whole list.
		/// </summary>
		public List<DirectoryObjectSelection> Selections { get; private set; }
		public bool MultiSelect { get; set; }
		public string TargetComputer { get; set; }

		public event EventHandler<DirectoryObjectDialogInitEventArgs> PreInitCallback;
		public event EventHandler<DirectoryObjectDialogInitEventArgs> PostInitCallback;

		/// <summary>
		/// Scopes are handed to the picker in the order they were added; they accumulate across
		/// AddScope calls until Reset swaps in an empty list.
		/// </summary>
		public List<DSOP_SCOPE_INIT_INFO> UnderlyingScopeObjects { get; private set; }

		public enum SelGroupType
		{
			Security,
			Distribution,
			All,
			Universal,
			User,
			Contact
		}

		public DirectoryObjectDialog()
		{
			Reset();
		}

		/// <summary>
		/// The constructor calls this too, so a new or reused instance starts with no scopes,
		/// single selection and the default target computer.
		/// </summary>
		public override void Reset()
		{
			Selections = null;
			MultiSelect = false;
			TargetComputer = null;
			UnderlyingScopeObjects = new List<DSOP_SCOPE_INIT_INFO>();
		}

		/// <summary>
		/// Every scope always gets the default user, group and computer filter flags; the boolean
		/// arguments only OR extra bits into both the downlevel filter and the uplevel both-modes
		/// filter.
		/// </summary>
		public void AddScope(DirectoryScope scope, bool users = false, bool groups = false, bool excludeBuiltinGroups = false, bool computers = false, bool wellknown = false, bool starting = false, SelGroupType groupType = SelGroupType.All)
		{
			DSOP_SCOPE_INIT_INFO scopeinfo = new DSOP_SCOPE_INIT_INFO();
			scopeinfo.cbSize = (uint)Marshal.SizeOf(scopeinfo);
			scopeinfo.flScope =
				DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_WANT_DOWNLEVEL_BUILTIN_PATH
				| DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS
				| DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS
				| DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_DEFAULT_FILTER_COMPUTERS;

			if (starting)
				scopeinfo.flScope |= DSOP_SCOPE_FLAG.DSOP_SCOPE_FLAG_STARTING_SCOPE;
			// Forest and Enterprise produce the same combined scope type; any other unlisted value
			// throws before anything is added to the list.
			switch (scope)
			{
				case DirectoryScope.Computer:
					scopeinfo.flType = DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_TARGET_COMPUTER;
					break;
				case DirectoryScope.Workgroup:
					scopeinfo.flType = DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_WORKGROUP;
					break;
				case DirectoryScope.Domain:
					scopeinfo.flType =
						DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN
						| DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN;
					break;
				case DirectoryScope.GlobalCatalog:
					scopeinfo.flType = DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_GLOBAL_CATALOG;
					break;
				case DirectoryScope.Forest:
				case DirectoryScope.Enterprise:
					scopeinfo.flType =
						DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN
						| DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_GLOBAL_CATALOG
						| DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_EXTERNAL_UPLEVEL_DOMAIN
						| DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_EXTERNAL_DOWNLEVEL_DOMAIN;
					break;
				default:
					throw new ArgumentOutOfRangeException("scope");
			}

			if (users)
			{
				scopeinfo.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_USERS;
				scopeinfo.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.DSOP_FILTER_USERS;
			}

			// Contact adds the contacts filter whether or not groups is set, and it adds no
			// uplevel group kinds below. For example, groups=true with Contact gives downlevel
			// local and global groups but uplevel only contacts plus builtin groups.
			if (groupType == SelGroupType.Contact)
				scopeinfo.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.DSOP_FILTER_CONTACTS;

			if (groups)
			{
				scopeinfo.FilterFlags.flDownlevel |=
					DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS
					| DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS;

				// All adds six group kinds, Security and Distribution add three each, and
				// Universal adds two. User and Contact add none here.
				if (groupType == SelGroupType.All)
					scopeinfo.FilterFlags.Uplevel.flBothModes |=
						DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_DL
						| DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_SE
						| DSOP_FILTER.DSOP_FILTER_GLOBAL_GROUPS_DL
						| DSOP_FILTER.DSOP_FILTER_GLOBAL_GROUPS_SE
						| DSOP_FILTER.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_DL
						| DSOP_FILTER.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE;
				else if (groupType == SelGroupType.Security)
					scopeinfo.FilterFlags.Uplevel.flBothModes |=
						DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_SE
						| DSOP_FILTER.DSOP_FILTER_GLOBAL_GROUPS_SE
						| DSOP_FILTER.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE;
				else if (groupType == SelGroupType.Distribution)
					scopeinfo.FilterFlags.Uplevel.flBothModes |=
						DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_DL
						| DSOP_FILTER.DSOP_FILTER_GLOBAL_GROUPS_DL
						| DSOP_FILTER.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_DL;
				else if (groupType == SelGroupType.Universal)
					scopeinfo.FilterFlags.Uplevel.flBothModes |=
						DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_DL
						| DSOP_FILTER.DSOP_FILTER_UNIVERSAL_GROUPS_SE;

				// Excluding builtin groups touches only the downlevel filter; when not excluded,
				// builtin groups are added to the uplevel filter instead.
				if (excludeBuiltinGroups)
					scopeinfo.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_EXCLUDE_BUILTIN_GROUPS;
				else
					scopeinfo.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.DSOP_FILTER_BUILTIN_GROUPS;
			}

			if (computers)
			{
				scopeinfo.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_COMPUTERS;
				scopeinfo.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.DSOP_FILTER_COMPUTERS;
			}

			if (wellknown)
			{
				scopeinfo.FilterFlags.flDownlevel |= DSOP_DOWNLEVEL_FILTER.DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS;
				scopeinfo.FilterFlags.Uplevel.flBothModes |= DSOP_FILTER.DSOP_FILTER_WELL_KNOWN_PRINCIPALS;
			}

			// The struct is added as a value, so later changes to the local variable would not
			// reach the list.
			UnderlyingScopeObjects.Add(scopeinfo);
		}

		/// <summary>
		/// Returns false when a callback cancels or the picker yields no data object. In those
		/// cases Selections keeps its previous value.
		/// </summary>
		protected override bool RunDialog(IntPtr hwndOwner)
		{
			IDsObjectPicker dsp = (IDsObjectPicker)new DsObjectPicker();

			ObjIdl.IDataObject obj;
			FORMATETC etc;
			STGMEDIUM stg;

			// The same attribute-name array is later used to label the fetched values by position,
			// so the order here decides which key each value gets.
			var init = new _DSOP_INIT_INFO()
			{
				Struct = new DSOP_INIT_INFO()
				{
					cbSize = (uint)Marshal.SizeOf(typeof(DSOP_INIT_INFO)),
					pwzTargetComputer = TargetComputer,
					flOptions = (MultiSelect ? DSOP_FLAG.DSOP_FLAG_MULTISELECT : 0)
				},
				aDsScopeInfos = UnderlyingScopeObjects.ToArray(),
				apwzAttributeNames = new string[] { "objectSID", "mail" }
			};

			// Setting Cancel in either handler aborts the run before the picker is shown.
			if (PreInitCallback != null)
			{
				var e = new DirectoryObjectDialogInitEventArgs() { UnderlyingObject = init };
				PreInitCallback.Invoke(this, e);
				if (e.Cancel)
					return false;
			}
			// Initialization must come before InvokeDialog; the post-init handlers run between the
			// two.
			dsp.Initialize(ref init.Struct);
			if (PostInitCallback != null)
			{
				var e = new DirectoryObjectDialogInitEventArgs() { UnderlyingObject = init };
				PostInitCallback.Invoke(this, e);
				if (e.Cancel)
					return false;
			}

			obj = dsp.InvokeDialog(hwndOwner);
			if (obj == null)
				return false;

			// Requests the selection list by its registered clipboard format name, as a whole
			// (lindex -1) HGLOBAL medium.
			etc = new FORMATETC()
			{
				cfFormat = (short)DataFormats.GetFormat("CFSTR_DSOP_DS_SELECTION_LIST").Id,
				dwAspect = DVASPECT.DVASPECT_CONTENT,
				lindex = -1,
				tymed = TYMED.TYMED_HGLOBAL
			};
			obj.GetData(ref etc, out stg);
			try
			{
				// Any other medium type throws here, and the outer finally still releases the
				// medium.
				if (stg.tymed != TYMED.TYMED_HGLOBAL)
					throw new COMException();

				// The memory stays locked only while the list is parsed. The inner finally unlocks
				// it before the outer finally releases the medium.
				var ptr = MarshalUtils.GlobalLock(stg.u.hGlobal);
				MiscUtils.CheckFail(ptr);

				try
				{
					var dslist = new _DS_SELECTION_LIST(ptr);

					// Every selection is built with the same attribute names, so each gets
					// objectSID and mail keys.
					Selections = dslist.aDsSelection.Select(dssel => new DirectoryObjectSelection(dssel, init.apwzAttributeNames)).ToList();
					return true;
				}
				finally
				{
					MarshalUtils.GlobalUnlock(ptr);
				}
			}
			finally
			{
				Ole2.ReleaseStgMedium(ref stg);
			}
		}

	}

	public class DirectoryObjectDialogInitEventArgs : EventArgs
	{
		public bool Cancel { get; set; }
		public _DSOP_INIT_INFO UnderlyingObject { get; set; }
	}

	public class DirectoryObjectSelection
	{
		public DS_SELECTION UnderlyingObject { get; private set; }

		/// <summary>
		/// These four properties read straight from the native selection struct with no conversion.
		/// </summary>
		public string ADSPath { get { return UnderlyingObject.pwzADsPath; } }
		public string Name { get { return UnderlyingObject.pwzName; } }
		public string Class { get { return UnderlyingObject.pwzClass; } }
		public string UPN { get { return UnderlyingObject.pwzUPN; } }

		public Dictionary<string, object> AdditionalAttributes { get; private set; }

		public DirectoryScope Scope { get; private set; }

		/// <summary>
		/// Security identifier of the object.
		/// </summary>
		public SecurityIdentifier SID { get; private set; }

		/// <summary>
		/// E-mail address in the mail attribute.
		/// </summary>
		public string Mail { get; private set; }

		/// <summary>
		/// Corresponding directory entry object.
		/// </summary>
		public DirectoryEntry DirectoryEntry
		{
			// Each read creates a new DirectoryEntry, which the caller must dispose.
			get
			{
				if (ADSPath == null)
					return null;
				return new DirectoryEntry(ADSPath);
			}
		}

		/// <summary>
		/// Corresponding principal.
		/// </summary>
		public Principal Principal
		{
			get
			{
				if (ADSPath == null || SID == null)
					return null;

				ContextType ctxtype;
				if (string.Compare(ADSPath.Substring(0, 5), "WinNT", true) == 0)
					ctxtype = ContextType.Machine;
				else
					ctxtype = ContextType.Domain;

				// Looks the principal up by the SID string in a fresh default context, so each
				// read queries the directory again.
				return Principal.FindByIdentity(new PrincipalContext(ctxtype), IdentityType.Sid, SID.ToString());
			}
		}

		public DirectoryObjectSelection(DS_SELECTION dssel, string[] attrnames)
		{
			UnderlyingObject = dssel;
			// Reads one variant per attribute name from the fetched-attributes pointer. The
			// dictionary ignores case, so "objectsid" finds the same entry.
			var attrs = Marshal.GetObjectsForNativeVariants(dssel.pvarFetchedAttributes, attrnames.Length);
			AdditionalAttributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < attrnames.Length; i++)
				AdditionalAttributes[attrnames[i]] = attrs[i];

			// Enterprise and both external domain types all map to Enterprise. Types not listed,
			// including global catalog, become Unknown.
			switch (dssel.flScopeType)
			{
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_TARGET_COMPUTER:
					Scope = DirectoryScope.Computer;
					break;
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_WORKGROUP:
					Scope = DirectoryScope.Workgroup;
					break;
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN:
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN:
					Scope = DirectoryScope.Domain;
					break;
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN:
					Scope = DirectoryScope.Enterprise;
					break;
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_EXTERNAL_UPLEVEL_DOMAIN:
				case DSOP_SCOPE_TYPE.DSOP_SCOPE_TYPE_EXTERNAL_DOWNLEVEL_DOMAIN:
					Scope = DirectoryScope.Enterprise;
					break;
				default:
					Scope = DirectoryScope.Unknown;
					break;
			}

			object sidobj, mailobj;
			// The SID is parsed from the attribute's byte array at offset 0. A missing or null
			// value leaves SID null, which in turn makes Principal return null.
			if (AdditionalAttributes.TryGetValue("objectSID", out sidobj) && sidobj != null)
				SID = new SecurityIdentifier((byte[])sidobj, 0);

			// Mail is set only when the attribute is a string that is not blank; otherwise it
			// stays null.
			if (AdditionalAttributes.TryGetValue("mail", out mailobj) && !string.IsNullOrWhiteSpace(mailobj as string))
				Mail = mailobj as string;
		}
	}
}
