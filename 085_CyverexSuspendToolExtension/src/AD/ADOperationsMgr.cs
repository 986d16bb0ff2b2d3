/*
 * Reads and changes Active Directory objects through DirectoryEntry bindings: it toggles a user's
 * disabled flag, the must-change-password flag, account expiry and password, hides objects from
 * address lists, switches group type, moves objects, sets the primary group, edits group
 * membership and managedBy, and grants a manager NTFS access to a home folder. Most instance
 * methods get a binding from the shared ConnectionManager, read an attribute, compare it with the
 * requested state and commit only when a change is needed. Previous values come back through out
 * parameters. Many methods log failures and rethrow, while IsLinkedMailbox and the per-item loops
 * in the group methods log and continue. ReplaceManagerOnGroups and SetManagerOnGroups form a
 * pair: the first records each changed group's GUID, and the second uses those records to point
 * managedBy back at the user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Cyverex.SuspendTool.Extension.Policies;
using Cyverex.SuspendTool.Extension.Core;
using System.Diagnostics;

namespace Cyverex.SuspendTool.Extension.AD
{
    /// <summary>
    /// Active Directory operatins manager and some universal service methods.
    /// </summary>
    public class ADOperationsMgr
    {
        /// <summary>
        /// Converts a binary SID representation on a System.Byte array to its string alike
        /// </summary>
        /// <param name="pSID">SID representation on a System.Byte array</param>
        /// <param name="ptrSid">IntPtr buffer with sid </param>
        /// <returns>True if success, false if fail</returns>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);

        /// <summary>
        /// Return SId в формате S-1-5...
        /// </summary>
        /// <param name="sid">Binary Sid</param>
        /// <returns>Sid  string</returns>
        /// <exception cref="Win32Exception">Win32 exception occured</exception>
        public static string GetSidString(byte[] sid)
        {
            // Receives a pointer to a string that the API allocates; the finally block releases
            // it, so the unmanaged buffer is freed even if marshaling throws.
            IntPtr hwnd;
            // A false return means the conversion failed, for example when the bytes do not form a
            // valid SID. The parameterless Win32Exception picks up the error code saved through
            // SetLastError.
            if (!ConvertSidToStringSid(sid, out hwnd))
                throw new Win32Exception();
            try
            {
                return Marshal.PtrToStringAuto(hwnd);
            }
            finally
            {
                Marshal.FreeHGlobal(hwnd);
            }
        }

        /// <summary>
        /// Set only by the constructor. The binding methods get their DirectoryEntry objects from
        /// it, while GetDNFromSID and GetDNFromGUID bind on their own with a plain DirectoryEntry.
        /// </summary>
        private ConnectionManager _connectionManager;
        /// <summary>
        /// Соединение для операций AD
        /// </summary>
        public ConnectionManager ConnectionManager
        {
            get { return _connectionManager; }
        }
        /// <summary>
        /// ADOperationsMgr
        /// </summary>
        /// <param name="connectionManager">Соединенеие для операций с AD</param>
        public ADOperationsMgr(ConnectionManager connectionManager)
        {
            // Stores the connection for later binding calls; nothing is bound or contacted at
            // construction time.
            _connectionManager = connectionManager;
        }

        /// <summary>
        /// Get path to object by GUID
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <param name="serverName">Server name (or NULL if between domains transaction are forbiddedn)</param>
        /// <returns>ADSI path,eg. LDAP://&lt;GUID=5FE08250-B74E-48C4-A75B-FEF3CDF6998D&gt;, LDAP://SERVER/&lt;GUID=5FE08250-B74E-48C4-A75B-FEF3CDF6998D&gt;</returns>
        public static string GetDNByGuid(Guid guid,string serverName = null)
        {
            var serverPart = String.IsNullOrWhiteSpace(serverName) ? string.Empty : $"{serverName}/" ;

            string result = $"LDAP://{serverPart}<GUID={guid.ToString().ToUpper()}>";
            ADUCMenuExtension.GetLogger().Trace($"GetDNByGuid Result:{result}");
            return result;
        }

        /// <summary>
        /// Get path in LDAP format to object using it's SID
        /// </summary>
        /// <param name="sid">The SID of object</param>
        /// <param name="serverName">Server name (or NULL if between domains transaction are forbiddedn)</param>
        /// <returns>eg. LDAP://SERVER/&lt;SID=S-1-5-21-2508085235-1752074456-129228731-20287&gt;</returns>
        public static string GetDNBySid(SecurityIdentifier sid, string serverName=null)
        {
            // Uses the same server handling as GetDNByGuid. SecurityIdentifier.Value already
            // supplies the S-1-... string form, so no binary conversion through GetSidString is
            // needed here.
            var serverPart = String.IsNullOrWhiteSpace(serverName) ? string.Empty : $"{serverName}/";
            string result = $"LDAP://{serverPart}<SID={sid.Value}>";
            ADUCMenuExtension.GetLogger().Trace($"GetDNBySid Result:{result}");
            return result;
        }

        /// <summary>
        /// Resolves a SID to its distinguished name by binding to the serverless &lt;SID=...&gt;
        /// path with a plain DirectoryEntry, so the process's own credentials are used rather than
        /// the ConnectionManager. DirectoryEntry binds lazily, so a bad SID or an unreachable
        /// domain surfaces when the properties are first read; the error is logged with the path
        /// and rethrown.
        /// </summary>
        public string GetDNFromSID(SecurityIdentifier sid)
        {

            string ADsPath = GetDNBySid(sid);

            ADUCMenuExtension.GetLogger().Trace($"Lookup SID:{ADsPath}");

            try
            {
                using (DirectoryEntry entry = new DirectoryEntry(ADsPath))
                {
                    var ret = Utility.GetStringAttribute(entry.Properties, "distinguishedName");
                    ADUCMenuExtension.GetLogger().Trace($"Lookuped DN:{ret}");
                    return ret;
                }

            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"Can't Lookup SID:{ADsPath}", ex);
                throw;
            }
        }

        /// <summary>
        /// Does the same lookup as GetDNFromSID, keyed by objectGUID instead. SetManagerOnGroups
        /// uses it to turn a recorded group GUID back into that group's current DN.
        /// </summary>
        public string GetDNFromGUID(Guid guid)
        {

            string ADsPath = GetDNByGuid(guid);

            ADUCMenuExtension.GetLogger().Trace($"Lookup GUID:{ADsPath}");
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry(ADsPath))
                {
                    var ret = Utility.GetStringAttribute(entry.Properties, "distinguishedName");
                    ADUCMenuExtension.GetLogger().Trace($"Lookuped DN:{ret}");

                    return ret;
                }

            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"Can't Lookup GUID:{ADsPath}", ex);
                throw;
            }
        }
        /// <summary>
        /// Hide to unhide from ADDress list
        /// </summary>
        /// <param name="adsPath">DN of object</param>
        /// <param name="hideFromGAL">Hide true, unhide false</param>
        /// <param name="oldValue">Old value</param>
        /// <param name="newValue">New value</param>
        /// <returns>TRUE - changes committed, FALSE - no changes</returns>
        /// <exception cref="System.Exception"</exception>
        public bool HideFromGAL(string adsPath, bool hideFromGAL,out bool oldValue, out bool newValue)
        {
            ADUCMenuExtension.GetLogger().Trace("HideFromGAL - {0}[ {1} ]",adsPath, hideFromGAL);
            // These defaults are what the caller sees when the attribute is absent: oldValue is
            // false, and newValue always echoes the requested state, even on the no-change path
            // where nothing is written.
            oldValue = false;
            newValue = hideFromGAL;
            try
            {

                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {

                    // Loads just this attribute into the property cache before it is compared. If
                    // the attribute is not set on the object, Value stays null and oldValue keeps
                    // its false default.
                    dirEntry.RefreshCache(new string[]{"msExchHideFromAddressLists"});

                    if (dirEntry.Properties["msExchHideFromAddressLists"].Value != null)
                        oldValue = (bool) dirEntry.Properties["msExchHideFromAddressLists"].Value;

                    // True exactly when hideFromGAL equals oldValue. Example: a request to hide
                    // with the attribute missing gives oldValue false, so the check fails and true
                    // is written. A request to unhide with the attribute missing returns false
                    // without writing.
                    if (!(hideFromGAL && !oldValue) && !(!hideFromGAL && oldValue))
                    {
                        ADUCMenuExtension.GetLogger().Trace("No changes required : msExchHideFromAddressLists - {0}", oldValue);
                        return false;
                    }


                    // CommitChanges sends the boolean to the directory. If the server refuses it,
                    // the catch logs and rethrows, so the method never returns true for an
                    // unwritten value.
                    dirEntry.Properties["msExchHideFromAddressLists"].Value = newValue;
                    ADUCMenuExtension.GetLogger().Trace("CommitChanges");
                    dirEntry.CommitChanges();

                    ADUCMenuExtension.GetLogger().Trace("New msExchHideFromAddressLists value - {0}", newValue);
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);
                throw;
            }
            return true;

        }

        /// <summary>
        ///  Chnage group type from security to distibution or visa versa
        /// </summary>
        /// <param name="adsPath">DN of object</param>
        /// <param name="makeDistrib">True from security to distribution</param>
        /// <param name="oldGroupType">Old value of GroupType</param>
        /// <param name="newGroupType">New value of group type</param>
        /// <returns>TRUE - changes committed, FALSE - no changes</returns>
        /// <exception cref="System.Exception"</exception>
        public bool  ChangeGroupType(string adsPath, bool makeDistrib, out int oldGroupType,out int newGroupType)
        {
           ADUCMenuExtension.GetLogger().Trace("ChangeGroupType - to Distribution:  - {0}[ {1} ]", adsPath, makeDistrib);
            // Both outputs stay 0 if the method throws before reading. On the no-change path
            // newGroupType also stays 0 instead of copying the old value, so callers should check
            // the return value first.
            oldGroupType = 0;
            newGroupType = 0;

            try
            {

                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {

                    // get groupType
                    if (dirEntry.Properties["groupType"].Value == null || ((int)dirEntry.Properties["groupType"].Value == 0))
                        throw new Exception(string.Format(Resources.FailedToReadRequiredAttribute, "groupType"));

                    // The check above has already rejected a missing or zero groupType with a
                    // resource-formatted exception, which the catch logs and rethrows. Only a
                    // nonzero int reaches this cast.
                    oldGroupType = (int)dirEntry.Properties["groupType"].Value;

                    // True when converting to distribution while the security-enabled flag is set,
                    // or converting to security while it is clear. Both operands are widened to
                    // long before masking. With the ADSI flag value 0x80000000, a global security
                    // group 0x80000002 masks to exactly the flag and needs a change when
                    // makeDistrib is true.
                    var needsChanges =
                        ((makeDistrib) && (((long)oldGroupType & (long)GroupTypes.ADS_GROUP_TYPE_SECURITY_ENABLED) ==
                                           (long)GroupTypes.ADS_GROUP_TYPE_SECURITY_ENABLED))
                        ||
                        ((!makeDistrib) && (!(((long)oldGroupType & (long)GroupTypes.ADS_GROUP_TYPE_SECURITY_ENABLED) ==
                                              (long)GroupTypes.ADS_GROUP_TYPE_SECURITY_ENABLED)));

                    ADUCMenuExtension.GetLogger().Trace("Old group type :{0}", oldGroupType.ToString("X"));


                    if (!needsChanges)
                    {
                        // no changes required
                        ADUCMenuExtension.GetLogger().Trace("No changes required Group type: {0}", oldGroupType.ToString("X"));
                        return false;
                    }

                    // Only the security-enabled flag changes; the scope bits are kept. Example
                    // with flag 0x80000000: masking 0x80000002 with the flag's complement gives
                    // 0x00000002, a distribution group. ORing 0x2 with the flag gives 0x80000002,
                    // which the unchecked cast turns back into a negative int.
                    newGroupType = (int) (makeDistrib
                                              ?
                                              ((long) oldGroupType &
                                               ~((long) GroupTypes.ADS_GROUP_TYPE_SECURITY_ENABLED))
                                              :
                                              ((long) oldGroupType |
                                               (long) GroupTypes.ADS_GROUP_TYPE_SECURITY_ENABLED));


                    dirEntry.Properties["groupType"].Value = newGroupType;
                    ADUCMenuExtension.GetLogger().Trace("CommitChanges");
                    dirEntry.CommitChanges();

                    ADUCMenuExtension.GetLogger().Trace("New group type :{0}", newGroupType.ToString("X"));
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);
                throw;
            }
            return true;

        }

      
        /// <summary>
        /// Is exchange linked mammbox or not
        /// </summary>
        /// <param name="adsPath">DN of object</param>
        /// <returns>TRUE is user is linked mailbox</returns>
        public bool IsLinkedMailbox(string adsPath)
        {
            // Defaults to false. That is also the result when binding or refreshing throws,
            // because the catch below logs without rethrowing.
            bool result = false;
            ADUCMenuExtension.GetLogger().Trace("IsLinkedMailbox>>");

            try
            {
                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {
                    // check if linked mailbox
                    dirEntry.RefreshCache(new string[] { "msExchMasterAccountSid" });

                    // A value in msExchMasterAccountSid is taken to mean a linked mailbox. result
                    // is set before the SID is converted, so if GetSidString throws, the catch
                    // logs it and the method still returns true. The string form is used only for
                    // the trace.
                    if ((dirEntry.Properties["msExchMasterAccountSid"] != null) && (dirEntry.Properties["msExchMasterAccountSid"].Value != null))
                    {
                        result = true;
                        var mailboxOwnerSidStr = GetSidString((byte[])dirEntry.Properties["msExchMasterAccountSid"].Value);
                        ADUCMenuExtension.GetLogger().Trace("IsLinkedMailbox>msExchMasterAccountSid: {0}", mailboxOwnerSidStr);
                    }
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);

            }
            ADUCMenuExtension.GetLogger().Trace("IsLinkedMailbox<<");
            return result;
        }

        /// <summary>
        /// Disable or enable user
        /// </summary>
        /// <param name="adsPath">DN of object</param>
        /// <param name="disable">TRUE to disable, false to enable</param>
        /// <param name="bWasDisabled">TRUE if user was disabled before operation, FALSE was enabled before operation</param>
        /// <returns>TRUE - changes committed ( if successfullu)</returns>
        /// <exception cref="System.Exception"
        public bool  DisableOrEnableUser(string adsPath, bool disable, out bool bWasDisabled)
        {
            ADUCMenuExtension.GetLogger().Trace("DisableOrEnableUser>>");
            ADUCMenuExtension.GetLogger().Trace($"Operation: {(disable ? "Disable" : "Enable")}");

            try
            {
                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {

                    //get user account control
                    object value = Utility.GetAttribute(dirEntry.Properties, "userAccountControl");

                    if (value == null)
                    {
                        ADUCMenuExtension.GetLogger().Error("Can't read userAccountControl attribute.");
                        throw new Exception("Can't read userAccountControl attribute.");
                    }
                    // The null case was rejected above. This cast requires Utility.GetAttribute to
                    // return a boxed int.
                    int userAccountControl = (int)value;

                    ADUCMenuExtension.GetLogger().Trace($"Old userAccountControl = {userAccountControl.ToString("X")}");

                    // needChange is true only when the requested state differs from the current
                    // state of the ADS_UF_ACCOUNT_DISABLE bit.
                    var wasDisabled = ((userAccountControl & UserAccountControlFlags.ADS_UF_ACCOUNT_DISABLE) == UserAccountControlFlags.ADS_UF_ACCOUNT_DISABLE);
                    var needChange = (disable && !wasDisabled) || ((!disable) && wasDisabled);

                    // Assigned before the early return, so in both the change path and the
                    // no-change path it reports the state seen before this call.
                    bWasDisabled = ((userAccountControl & UserAccountControlFlags.ADS_UF_ACCOUNT_DISABLE) == UserAccountControlFlags.ADS_UF_ACCOUNT_DISABLE);

                    if (! needChange)
                    {
                        ADUCMenuExtension.GetLogger().Trace(disable ? "User already is disabled.":"User already is enabled.");
                        // Unlike HideFromGAL and ChangeGroupType, the no-change case here returns
                        // true. The return value cannot tell a write from a no-op; bWasDisabled
                        // and the requested state can.
                        return true;
                    }

                    // Example: a normal account 0x200 with disable true becomes 0x202, and
                    // enabling 0x202 clears bit 0x2 back to 0x200. All other flags stay as they
                    // are.
                    int newUserAccountControl = disable
                                                    ?
                                                        (userAccountControl | UserAccountControlFlags.ADS_UF_ACCOUNT_DISABLE)
                                                    :
                                                        (userAccountControl & ~UserAccountControlFlags.ADS_UF_ACCOUNT_DISABLE)
                        ;
                    dirEntry.Properties["userAccountControl"].Value = newUserAccountControl;

                    ADUCMenuExtension.GetLogger().Trace("CommitChanges");
                    dirEntry.CommitChanges();

                    ADUCMenuExtension.GetLogger().Trace($"New userAccountControl = {newUserAccountControl.ToString("X")}");
               }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);
                throw;
            }
            ADUCMenuExtension.GetLogger().Trace("DisableOrEnableUser<<");
            return true;
        }

        private bool GrantAccessToShare(SecurityIdentifier sid, string share)
        {

            if ((sid == null) || (String.IsNullOrWhiteSpace(share)) || (!share.StartsWith("\\\\")))
                return false;

            var slashIndex = share.IndexOf('\\', 2);

            if (slashIndex == -1)
                return false;

            string server = share.Substring(2, slashIndex - 2);
            string sharePart = share.Substring(slashIndex + 1);

            ADUCMenuExtension.GetLogger().Trace("=|{0} : {1} ", server,sharePart);

            ShareHelper shareHelper = new ShareHelper();
            shareHelper.GrantNTFSPermissions(share.Trim(), sid);

            return true;
        }

        /// <summary>
        /// Applies the same UNC checks and false results as GrantAccessToShare, then calls
        /// RevokeNTFSPermissions. Callers can pass in the SharePath and ManagerSid that
        /// GrantManagerAccesstoShare reports in ShareAccessDetails.
        /// </summary>
        public bool RevokeAccessToShare(SecurityIdentifier sid, string share)
        {

            if ((sid == null) || (String.IsNullOrWhiteSpace(share)) || (!share.StartsWith("\\\\")))
                return false;

            var slashIndex = share.IndexOf('\\', 2);

            if (slashIndex == -1)
                return false;

            string server = share.Substring(2, slashIndex - 2);
            string sharePart = share.Substring(slashIndex + 1);

            ADUCMenuExtension.GetLogger().Trace("=|{0} : {1} ", server, sharePart);

            ShareHelper shareHelper = new ShareHelper();
            shareHelper.RevokeNTFSPermissions(share.Trim(), sid);

            return true;
        }

        /// <summary>
        /// Grant the user's manager access to the user's home share
        /// </summary>
        /// <param name="adsPath">User DN</param>
        /// <param name="bWasGranted">TRUE if was granted</param>
        /// <param name="shareinfo">Home share path and manager SID</param>
        public bool GrantManagerAccesstoShare(string adsPath,  out bool bWasGranted, out ShareAccessDetails shareinfo)
        {
            ADUCMenuExtension.GetLogger().Trace("GrantManagerAccesstoShare>>");
            // bWasGranted is true on every return; only an exception signals failure. shareinfo
            // starts with an empty SharePath. It stays empty when the user has no home directory
            // or manager, or when the manager's SID cannot be read.
            bWasGranted = true;
            shareinfo = new ShareAccessDetails() {SharePath = string.Empty};

            try
            {
                string homeFolder =string.Empty; ;
                string managerDn = string.Empty; 

                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {

                    // Loads both attributes in one round trip. Both must be non-blank strings
                    // before anything else happens; otherwise the method returns true and grants
                    // nothing.
                    dirEntry.RefreshCache(new string[] { "homeDirectory", "manager" });

                    if ((dirEntry.Properties["homeDirectory"] != null) &&
                        (!string.IsNullOrWhiteSpace(dirEntry.Properties["homeDirectory"].Value as string)) &&
                        (dirEntry.Properties["manager"] != null) &&
                        (!string.IsNullOrWhiteSpace(dirEntry.Properties["manager"].Value as string))
                        )
                    {
                        
                        homeFolder = (string) dirEntry.Properties["homeDirectory"].Value;
                        managerDn = (string)dirEntry.Properties["manager"].Value;

                        if (!String.IsNullOrWhiteSpace(homeFolder) && !String.IsNullOrWhiteSpace(managerDn))
                        {
                            SecurityIdentifier managerSid = null;
                            try
                            {
                                // The manager DN read from the attribute is bound with the flag
                                // false, like the other attribute-sourced DNs in this class. A
                                // failure here is only logged. managerSid stays null, so the grant
                                // is skipped instead of failing the whole call.
                                using (DirectoryEntry manager = _connectionManager.CreateDirectoryEntry(managerDn, false))
                                {
                                    managerSid = Utility.GetSidAttribute(manager.Properties, "objectSid");
                                }
                            }
                            catch (Exception exx)
                            {
                                                    
                                ADUCMenuExtension.GetLogger().ErrorException($"[get member info]", exx);
                            }

                            if (managerSid != null)
                            {
                                shareinfo.SharePath = homeFolder;
                                shareinfo.ManagerSid = managerSid;

                                ADUCMenuExtension.GetLogger().Trace("GrantManagerAccesstoShare:homeDirectory - {0}>>",homeFolder);
                                ADUCMenuExtension.GetLogger().Trace("GrantManagerAccesstoShare:ManagerSid - {0}>>", shareinfo.ManagerSidSer);

                                

                                // GrantAccessToShare returns false for paths not in \\server\share
                                // form, and that is turned into an exception so the call does not
                                // report success for an untouched folder. shareinfo is already
                                // filled in when this throws.
                                if (!GrantAccessToShare(managerSid, homeFolder.Trim() ))
                                    throw new Exception("Failed to update home share.");
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);
                throw;
            }
            ADUCMenuExtension.GetLogger().Trace("GrantManagerAccesstoShare<<");

            

            return true;
        }

        /// <summary>
        /// Sets or clears the must-change-password-at-next-logon state through pwdLastSet, where 0
        /// means a change is required. oldMustChange reports whether the value was 0 before. The
        /// method returns true on both the change path and the no-change path, and exceptions are
        /// logged and rethrown.
        /// </summary>
        public bool SetMustChnagePasswordNextLOgon(string adsPath, bool mustChange, out bool oldMustChange)
        {
            ADUCMenuExtension.GetLogger().Trace("SetMustChnagePasswordNextLOgon>>");
            ADUCMenuExtension.GetLogger().Trace($"mustChange: {mustChange}");

            try
            {
                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {

                    // pwdLastSet;__int64

                    if (dirEntry.Properties["pwdLastSet"].Value == null)
                    {
                        ADUCMenuExtension.GetLogger().Error("Can't read pwdLastSet attribute.");
                        throw new Exception("Can't read pwdLastSet attribute.");
                    }

                    // pwdLastSet is read as a directory large-integer value and wrapped so that
                    // its 64-bit value can be compared and logged.
                    var oldPwdLastSet = new ADsLargeIntegerWrapper(dirEntry.Properties["pwdLastSet"].Value);

                    ADUCMenuExtension.GetLogger().Trace($"Old pwdLastSet = {oldPwdLastSet.LargeIntegerValue.ToString("X")}");

                    // Example: mustChange true with a nonzero timestamp needs a write, and
                    // mustChange false with 0 needs a write. The other two combinations are
                    // already in the requested state.
                    var needChange = (mustChange && (oldPwdLastSet.LargeIntegerValue != 0)) ||
                                     ((!mustChange) && (oldPwdLastSet.LargeIntegerValue == 0))
                        ;

                    oldMustChange = (oldPwdLastSet.LargeIntegerValue == 0);

                    if (!needChange)
                    {
                        ADUCMenuExtension.GetLogger().Trace("No Changes");
                        return true;
                    }

                    // Writing 0 makes a change required at the next logon. Writing -1 makes Active
                    // Directory store the current time, which clears the requirement; other
                    // nonzero values are not accepted for this attribute.
                    var newPwdLastSet = new ADsLargeIntegerWrapper { LargeIntegerValue = (mustChange) ? 0 : -1 };

                    dirEntry.Properties["pwdLastSet"].Value = newPwdLastSet.Value;

                    ADUCMenuExtension.GetLogger().Trace("CommitChanges");
                    dirEntry.CommitChanges();

                    ADUCMenuExtension.GetLogger().Trace($"New pwdLastSet = {newPwdLastSet.LargeIntegerValue.ToString("X")}");
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);
                throw;
            }
            ADUCMenuExtension.GetLogger().Trace("SetMustChnagePasswordNextLOgon<<");

            return true;
        }

        /// <summary>
        /// Makes the account never expire by writing 0 to accountExpires. oldValue gets
        /// Resources.True when the account already had no expiry, or otherwise the previous expiry
        /// as local short date and time. The method returns true in both cases.
        /// </summary>
        public  bool SetAccountNeverExpires(string adsPath, out string oldValue)
        {
            oldValue = String.Empty;

            ADUCMenuExtension.GetLogger().Trace("SetAccountNeverExpires>>");
            try
            {
                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {
                   
                    if (dirEntry.Properties["accountExpires"].Value == null)
                    {
                        ADUCMenuExtension.GetLogger().Error("Can't read accountExpires attribute.");
                        throw new Exception("Can't read accountExpires attribute.");
                    }

                    var oldValueL = new ADsLargeIntegerWrapper(dirEntry.Properties["accountExpires"].Value);

                    ADUCMenuExtension.GetLogger().Trace($"Old accountExpires = {oldValueL.LargeIntegerValue.ToString("X")}");

                    // In Active Directory both 0 and long.MaxValue mean the account does not
                    // expire, so either one counts as already set.
                    if ((oldValueL.LargeIntegerValue ==0) || (oldValueL.LargeIntegerValue == long.MaxValue))
                    {
                        oldValue = Resources.True;
                        ADUCMenuExtension.GetLogger().Trace("No Changes");
                        return true;
                    }

                    // accountExpires is a FILETIME, and FromFileTime converts it to local time.
                    // One day is subtracted before formatting, so an expiry stored at the start of
                    // a day is shown as the previous day.
                    var oldDt = (DateTime.FromFileTime(oldValueL.LargeIntegerValue)).AddDays(-1);
                    oldValue = oldDt.ToShortDateString() + " " + oldDt.ToShortTimeString();

                    // 0 is written rather than long.MaxValue. The check above treats both as
                    // never-expiring, so a second call returns without writing.
                    var newPwdExpires = new ADsLargeIntegerWrapper { LargeIntegerValue = 0 };

                    dirEntry.Properties["accountExpires"].Value = newPwdExpires.Value;

                    ADUCMenuExtension.GetLogger().Trace("CommitChanges");
                    dirEntry.CommitChanges();

                    ADUCMenuExtension.GetLogger().Trace($"New accountExpires = {newPwdExpires.LargeIntegerValue.ToString("X")}");
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]", ex);
                throw;
            }
            ADUCMenuExtension.GetLogger().Trace("SetAccountNeverExpires<<");

            return true;
        }

        /// <summary>
        /// Removes the value userRawDn from the group's member attribute and commits. userRawDn
        /// must match a stored member value. pathIsFull goes unchanged to CreateDirectoryEntry, and
        /// exceptions are logged and rethrown.
        /// </summary>
        public void RemoveUserFromGroup(string userRawDn, string groupDn, bool pathIsFull = false)
        {
            try
            {
                using (DirectoryEntry dirEntry = _connectionManager.CreateDirectoryEntry(groupDn, pathIsFull))
                {

                    dirEntry.Properties["member"].Remove(userRawDn);
                    dirEntry.CommitChanges();
                    dirEntry.Close();
                }
            }
            catch (Exception ex)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[Exception]RemoveUserFromGroup >", ex);
                throw;
            }
        }

        /// <summary>
        /// Works on a DirectoryEntry that the caller has already bound and still owns; this method
        /// does not dispose it. The current member values are scanned with an ordinal
        /// case-insensitive compare, and the DN is added and committed only if no match is found.
        /// alreadyAdded is reset on entry and reports which path was taken. There is no catch, so
        /// failures reach the caller.
        /// </summary>
        public void AddUserToGroup(string userRawDn, DirectoryEntry dirEntry, ref bool alreadyAdded)
        {
            alreadyAdded = false;

            ADUCMenuExtension.GetLogger().Trace($"AddUserToGroup >");

            ADUCMenuExtension.GetLogger().Trace($"Read member attribute");
            foreach (var member in dirEntry.Properties["member"])
            {
                // A non-string value becomes null here and never compares equal to a non-null
                // userRawDn.
                var l = member as string;
                ADUCMenuExtension.GetLogger().Trace("member: {0}", l);
                if (String.Compare(l, userRawDn,StringComparison.OrdinalIgnoreCase) == 0)
                {
                    alreadyAdded = true;
                    break;
                }
            }

            if (alreadyAdded)
                ADUCMenuExtension.GetLogger().Trace("User {0} already member of {1}", userRawDn, dirEntry.Path);
            else
            {
                dirEntry.Properties["member"].Add(userRawDn);
                dirEntry.CommitChanges();
            }

            ADUCMenuExtension.GetLogger().Trace($"AddUserToGroup <");
        }

        #region ServerConsole

        /// <summary>
        /// Returns every value of the given attribute on the object at objectPath. Values that are
        /// not strings are added as null. An attribute with no values yields an empty list, and
        /// binding errors propagate without being logged here.
        /// </summary>
        public IList<string> GetMembership(string objectPath, string attribute)
        {
            ADUCMenuExtension.GetLogger().Trace("GetMembership >> Attribute:{0}, path:{1}", attribute, objectPath);
            var list = new List<string>();
            using (var grp = _connectionManager.CreateDirectoryEntry(objectPath, true))
            {
                if (grp.Properties[attribute] != null)
                {
                    foreach (var name in grp.Properties[attribute])
                    {
                        list.Add(name as string);
                        ADUCMenuExtension.GetLogger().Trace(name);
                    }
                }
            }
            ADUCMenuExtension.GetLogger().Trace("GetMembership <<, Count:{0}", list.Count);
            return list;
        }

        /// <summary>
        /// For the user at objectPath, finds every group in the forest whose managedBy is this user
        /// and sets managedBy to the user's own manager. Each group that can be bound yields a
        /// GroupMemberInfo with its DN, GUID and SID. HasError is cleared only when the commit
        /// succeeds. If the user has no manager, nothing is searched and an empty list is returned.
        /// </summary>
        public List<GroupMemberInfo> ReplaceManagerOnGroups(string objectPath)
        {
            ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups >> path:{0}", objectPath);
            var list = new List<GroupMemberInfo>();

            using (var user = _connectionManager.CreateDirectoryEntry(objectPath, true))
            {
                user.RefreshCache(new string[] {"manager", "distinguishedName"});
                // distinguishedName is read from the cache that RefreshCache loaded together
                // with "manager".
                string userDn = (string) user.Properties["distinguishedName"].Value;
                ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups>>, DN:{0}",userDn);

                if ((user.Properties["manager"] != null) && (!string.IsNullOrWhiteSpace(user.Properties["manager"].Value as string)))
                {

                    List<string> receipients = new List<string>();
                    string managerDn = (string)user.Properties["manager"].Value;

                    ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups>>, managerDN:{0}", managerDn);
                    ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups>> Find resources>>");
                    // Each domain of the current forest is searched on its own. If one domain
                    // fails, the error is traced and the loop moves on to the next domain, so one
                    // unreachable domain does not stop the rest.
                    using (var forest = Forest.GetCurrentForest())
                    {
                        foreach (Domain domain in forest.Domains)
                        {
                            try
                            {
                                string domainDn = string.Empty;
                                using (var domainEntry = domain.GetDirectoryEntry())
                                {
                                    // The domain's DN is read from its own entry and then rebound
                                    // through the ConnectionManager to serve as the search root.
                                    domainDn = domainEntry.Properties["distinguishedname"][0] as string;
                                }

                                if (string.IsNullOrWhiteSpace(domainDn))
                                    continue;

                                using (DirectoryEntry domEntry = _connectionManager.CreateDirectoryEntry(domainDn, false))
                                    {

                                        ADUCMenuExtension.GetLogger().Trace($"Search Domain DN:{domainDn}");

                                        using (DirectorySearcher searcher = new DirectorySearcher(domEntry))
                                        {
                                            // The user's DN passes through
                                            // DNPathHelpers.QuoteSForLDAPQuery before it goes into
                                            // the managedBy clause, and the objectCategory clause
                                            // limits matches to groups.
                                            searcher.Filter = String.Format("(&(objectCategory=group)(managedBy={0}))", DNPathHelpers.QuoteSForLDAPQuery(userDn));
                                            ADUCMenuExtension.GetLogger().Trace(searcher.SearchRoot.Path);
                                            ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups>>, Filter:{0}", searcher.Filter);
                                            SearchResultCollection results = searcher.FindAll();
                                            if (results.Count > 0)
                                            {
                                                foreach (SearchResult result in results)
                                                {
                                                    // Only each match's DN is collected here. The groups
                                                    // are modified in the second loop below, after every
                                                    // domain has been searched.
                                                    string sam = result.Properties["distinguishedname"][0] as string;

                                                    receipients.Add(sam);
                                                    ADUCMenuExtension.GetLogger().Trace(sam);
                                                }
                                            }
                                            if (results != null) results.Dispose();
                                        }
                                    }
                            }
                            catch (Exception exd)
                            {
                                ADUCMenuExtension.GetLogger().TraceException("ReplaceManagerOnGroups", exd);
                            }
                        }
                    }

                    if (receipients.Count > 0)
                    {


                        foreach (var reciepient in receipients)
                        {
                            ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups>>, Group:{0}", reciepient);
                            try
                            {
                                // HasError starts true and is cleared only after CommitChanges
                                // succeeds. A failed managedBy write leaves the entry marked and
                                // holding what ExceptionHelper.GetLDAPErrorOrDefault returns.
                                // SetManagerOnGroups later skips marked entries.
                                GroupMemberInfo member = new GroupMemberInfo() {HasError=true};

                                using (var grp = _connectionManager.CreateDirectoryEntry(reciepient, false))
                                {
                                    member.objectDn = reciepient;
                                    // The GUID is kept so that SetManagerOnGroups can find the
                                    // group again through GetDNFromGUID, whatever its DN is by
                                    // then.
                                    member.objectGuid = grp.Guid;
                                    member.ObjectSid = Utility.GetSidAttribute(grp.Properties, "objectSid");

                                    try
                                    {
                                        grp.Properties["managedBy"].Value = managerDn;
                                        grp.CommitChanges();
                                        member.HasError = false;
                                    }
                                    catch (Exception ex)
                                    {
                                        member.Error = ExceptionHelper.GetLDAPErrorOrDefault(ex);

                                    }

                                    grp.Close();


                                    list.Add(member);
                                }
                            }
                            catch (Exception exx)
                            {
                                // A group whose binding or SID read throws is logged here and left
                                // out of the returned list.
                                ADUCMenuExtension.GetLogger().ErrorException($"[get group info]", exx);
                            }
                        }
                    }




                    ADUCMenuExtension.GetLogger().Trace($"GetManagerAndGroups>> Find resources<<");
                }
            }
            ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups <<, Count:{0}", list.Count);
            return list;
        }



        /// <summary>
        /// Reverses ReplaceManagerOnGroups. For each entry without HasError, it resolves the
        /// group's current DN from its GUID, updates objectDn and sets managedBy back to the user
        /// at objectPath. The GroupMemberInfo objects are changed in place, and failures mark them
        /// with HasError and the error. The returned list holds only attempted entries, so entries
        /// skipped for an earlier error are not in it.
        /// </summary>
        public List<GroupMemberInfo> SetManagerOnGroups(string objectPath,  List<GroupMemberInfo> groups)
        {
            ADUCMenuExtension.GetLogger().Trace("SetManagerOnGroups >> path:{0}", objectPath);
            var list = new List<GroupMemberInfo>();

            using (var user = _connectionManager.CreateDirectoryEntry(objectPath, true))
            {
                // Read without RefreshCache, so this first property access binds and loads the
                // default attribute set.
                string userDn = (string)user.Properties["distinguishedName"].Value;
                ADUCMenuExtension.GetLogger().Trace("SetManagerOnGroups>>, DN:{0}", userDn);


                // groups must not be null. An empty list gives an empty result.
                if (groups.Count > 0)
                    {
                    foreach (var member in groups)
                    {

                        if (member.HasError)
                        {
                            ADUCMenuExtension.GetLogger().Trace("SetManagerOnGroups>>, Group Skip:{0}", member.objectDn);
                            continue;
                        }

                        
                        ADUCMenuExtension.GetLogger().Trace("SetManagerOnGroups>>, Group:{0}", member.objectDn);
                        try
                        {
                            // GetDNFromGUID binds serverlessly with the process's credentials. The
                            // group binding below goes through the ConnectionManager instead.
                            string dClass = GetDNFromGUID(member.objectGuid);
                            member.objectDn = dClass;
                            
                            using (var grp = _connectionManager.CreateDirectoryEntry(dClass, false))
                            {

                                grp.Properties["managedBy"].Value = userDn;
                                grp.CommitChanges();
                                grp.Close();
                            }
                        }
                        catch (Exception exx)
                        {
                            ADUCMenuExtension.GetLogger().ErrorException($"[update group info]", exx);
                            member.Error = ExceptionHelper.GetLDAPErrorOrDefault(exx);
                            member.HasError = true;
                        }
                        
                        list.Add(member);
                    }
                }

                ADUCMenuExtension.GetLogger().Trace($"GetManagerAndGroups>> Find resources<<");
            }
            ADUCMenuExtension.GetLogger().Trace("GetManagerAndGroups <<, Count:{0}", list.Count);
            return list;
        }

        /// <summary>
        /// Set user password
        /// </summary>
        /// <param name="adsPath">DN of user</param>
        /// <param name="password">new password</param>
        /// <returns>TRUE - SUCCESS</returns>
        /// <exception cref="System.Exception">Directory error info</exception>
        public bool SetUserPassword(string adsPath, string password)
        {
            ADUCMenuExtension.GetLogger().Trace("SetUserPassword>>");


            try
            {
                using (var entry = _connectionManager.CreateDirectoryEntry(adsPath, true))
                {
                    // Calls the ADSI SetPassword method on the user object. DirectoryEntry.Invoke
                    // wraps COM failures, such as a password-policy rejection, in a
                    // TargetInvocationException, which the catch logs and rethrows.
                    entry.Invoke("SetPassword", new object[] {password});
                    entry.Close();
                    ADUCMenuExtension.GetLogger().Trace("SetUserPassword: Success");

                }
            }
            catch (Exception exx)
            {
                ADUCMenuExtension.GetLogger().ErrorException($"[SetUserPassword] Exception >>", exx);


                throw;
            }




            ADUCMenuExtension.GetLogger().Trace("SetUserPassword<<");
            return true;
        }

        /// <summary>
        /// Move user to new location
        /// </summary>
        /// <param name="adsPath">Path to current user DN</param>
        /// <param name="newObjectPath">ObjectGuid of new location</param>
        /// <param name="newAdsPath">ADsPath of new location</param>
        /// <exception cref="System.Exception"</exception>
        public void MoveObject(string adsPath,Guid newObjectPath,out string newAdsPath, out string canonicalNewParentaName)
        {
            ADUCMenuExtension.GetLogger().Trace("MoveObject>>");

            // This method has no catch, so binding, MoveTo and RefreshCache errors go straight to
            // the caller.
            using (DirectoryEntry entry = _connectionManager.CreateDirectoryEntry(adsPath, true))
            {
                // The destination container is bound by its objectGUID on the ConnectionManager's
                // server, and its canonicalName is read before the move.
                using (DirectoryEntry newDir = _connectionManager.CreateDirectoryEntry(GetDNByGuid(newObjectPath, _connectionManager.ServerName), true))
                {
                    newDir.RefreshCache(new string[] { "canonicalName"});
                    canonicalNewParentaName = (string) newDir.Properties["canonicalName"].Value;

                    // entry.Name is the relative name, such as CN=..., and is passed unchanged so
                    // the object keeps its name in the new container.
                    string name = entry.Name;
                    ADUCMenuExtension.GetLogger().Trace("MoveTo");
                    entry.MoveTo(newDir, name);

                    ADUCMenuExtension.GetLogger().Trace("RefreshCache");
                    // The cache is reloaded after the move because the DN loaded before it still
                    // names the old location.
                    entry.RefreshCache();
                    var prop = entry.Properties["distinguishedName"];

                    newAdsPath = prop.Value as string;
                    ADUCMenuExtension.GetLogger().Trace("New DN: {0}", newAdsPath);
                    entry.Close();
                    newDir.Close();

                }
            }

            ADUCMenuExtension.GetLogger().Trace("MoveObject<<");
        }

        /// <summary>
        /// Sets the primary group of the user.
        /// </summary>
        /// <param name="adsPath">ADsPath of the user.</param>
        /// <param name="groupSid">Sys object of the new primary group.</param>
        public void SetPrimaryGroup(string adsPath, SecurityIdentifier groupSid)
        {
            ADUCMenuExtension.GetLogger().Trace("SetPrimaryGroup>>");
            using (var entry = _connectionManager.CreateDirectoryEntry(adsPath, true))
            {
                // Reading the DN first loads the default cache. primaryGroupID is then refreshed
                // explicitly, and the DN is needed later for AddUserToGroup.
                string distinguishedName = entry.Properties["distinguishedName"].Value as string;
                entry.RefreshCache(new string[] {"primaryGroupID"});

                string sInfo = GetDNBySid(groupSid, _connectionManager.ServerName);

                using (var group = _connectionManager.CreateDirectoryEntry(sInfo, true))
                {
                    // primaryGroupToken is a constructed attribute, so GetInfoEx must fetch it
                    // before Get can return it. It holds the group's RID, which is the value
                    // primaryGroupID must take.
                    group.Invoke("GetInfoEx", new object[] {new object[] {"primaryGroupToken"}, 0});
                    var primaryGroupToken = group.Invoke("Get", new object[] {"primaryGroupToken"});
                    ADUCMenuExtension.GetLogger().Trace("primaryGroupToken: {0}", primaryGroupToken);

                    // If the user already has this primary group, the method returns without
                    // writing anything. Both values are cast to int.
                    if ((entry.Properties["primaryGroupID"] != null) && ((int) primaryGroupToken == (int) entry.Properties["primaryGroupID"].Value))
                    {
                        ADUCMenuExtension.GetLogger().Trace($"Group {group.Path} already primary group for user {entry.Path}");
                        return;
                    }

                    bool alreadyAdded = false;
                    // Active Directory accepts a primaryGroupID only for a group the user belongs
                    // to, so membership is ensured first. AddUserToGroup commits on the group
                    // entry only if the user is not yet a member.
                    AddUserToGroup(distinguishedName, group, ref alreadyAdded);


                    ADUCMenuExtension.GetLogger().Trace("primaryGroupToken: {0}", primaryGroupToken);

                    // A token of 0 cannot name a group, so the write is refused. Any membership
                    // added just above remains in place.
                    if ((int) primaryGroupToken == 0)
                        throw new Exception(Resources.SetPrimaryGroupCantReadPrimaryGroupTokenAttribute);

                    // The ADSI Put places the new primaryGroupID in the user's property cache, and
                    // CommitChanges then sends it to the directory.
                    entry.Invoke("Put", new object[] {"primaryGroupID", primaryGroupToken});
                    ADUCMenuExtension.GetLogger().Trace("CommitChanges");
                    entry.CommitChanges();



                }
            }
            ADUCMenuExtension.GetLogger().Trace("SetPrimaryGroup<<");
        }
        #endregion
    }

}
