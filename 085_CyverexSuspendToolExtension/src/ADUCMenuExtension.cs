/*
 * Adds items to a host's context menu through the COM IShellExtInit and IContextMenu interfaces,
 * and also offers scripted suspend and undo-suspend entry points. For the menu, the host calls
 * Initialize with the selected objects, then QueryContextMenu to insert the items whose visibility
 * Initialize computed, then InvokeCommand or GetCommandString with an item's offset. All three
 * share one ExtensionContext and one MenuManager. SuspendUser, UndoSuspendUser, SuspendGroup and
 * UndoSuspendGroup skip the menu: they switch the context to silent mode, load a configuration
 * file, build a one-object selection from a server and DN, set credentials and hand policy
 * settings from a dialog view model to MenuManager.
 */
#region

using Cyverex.CommonUI.CommonDialogs;
using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Misc;
using Cyverex.SuspendTool.Extension.UI;
using Cyverex.SuspendTool.Extension.UI.Dialogs;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

#endregion

namespace Cyverex.SuspendTool.Extension
{
    [ComVisible(true)]
    [Guid("DC3123CC-3E08-4347-BC16-743019E8DB8A")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ADUCMenuExtension : IShellExtInit, IContextMenu
    {
        /// <summary>
        /// Shared by every instance and by other classes through GetLogger. TurnOffLogging sets it
        /// to null when the process exits or the domain unloads.
        /// </summary>
        private static Logger _logger = Nloger.GetLoger();

        /// <summary>
        /// Once TurnOffLogging has run, this returns null.
        /// </summary>
        public static Logger GetLogger()
        {
            return _logger;
        }

        /// <summary>
        /// Holds the selection, configuration, silent-mode flag and connection manager for one
        /// extension instance. Initialize, InvokeCommand and the silent methods all read and
        /// overwrite it.
        /// </summary>
        private readonly ExtensionContext _extContext = new ExtensionContext();

        /// <summary>
        /// Decides which items are visible through CalculateVisibility and supplies the items with
        /// their Ids. It also maps an Id back to its item for InvokeCommand and GetCommandString.
        /// </summary>
        private readonly MenuManager _menuManager = new MenuManager();

        /// <summary>
        /// Stays IntPtr.Zero in this class, so every inserted item gets a zero bitmap handle.
        /// </summary>
        private IntPtr menuBmp = IntPtr.Zero;

        /// <summary>
        /// Makes sure a WPF Application object exists for the dialogs, then loads the configuration
        /// from its default source.
        /// </summary>
        public ADUCMenuExtension()
        {
            GetLogger().Trace("ADUCMenuExtension object has been created.");
            // Both events lead to TurnOffLogging, whichever comes first.
            AppDomain.CurrentDomain.ProcessExit += TurnOffLogging;
            AppDomain.CurrentDomain.DomainUnload += TurnOffLogging;

            if (Application.Current != null)
            {
                GetLogger().Trace("INIT APP {0}", Application.Current.ToString());
            }

            // Constructing App makes it the current WPF Application, so later instances in the
            // same domain take neither branch.
            if (Application.Current == null)
            {
                GetLogger().Trace("INIT APP");
                new App();
            }
            else if (!(Application.Current is App))
            {
                string path = Assembly.GetExecutingAssembly().GetName().CodeBase;
                if (path.StartsWith("file:///"))
                {
                    path = path.Remove(0, "file:///".Length);
                }

                Assembly.LoadFrom(string.Format("{0}\\{1}", Path.GetDirectoryName(path), "Cyverex.CommonUI.dll"));
            }

            // Uses LoadConfiguration with no argument; the silent methods replace this with a
            // configuration loaded from their configFile parameter.
            _extContext.Configuration = ConfigManager.LoadConfiguration();
        }

        /// <summary>
        /// Called by the shell before QueryContextMenu. A null data object, or any failure while
        /// reading the selection, reaches the host as E_FAIL.
        /// </summary>
        public void Initialize(IntPtr pidlFolder, IntPtr pDataObj, IntPtr hKeyProgID)
        {
            if (pDataObj == IntPtr.Zero)
            {
                GetLogger().Error("ADUCMenuExtension Initialize failed pDataObj = NULL.");
                Marshal.ThrowExceptionForHR(WinError.E_FAIL);
            }

            try
            {
                // ExtractObjectsInfo parses the selection out of the data object. The server name
                // of the selected objects then goes to the connection manager, so later directory
                // calls use that server.
                _extContext.SelectedObjects = ADUCDataObjectParser.ExtractObjectsInfo(pDataObj);
                _extContext.GetSelectedObjectServerDomainInfo(out string serverName,
                    out string domainDn);
                _extContext.GetConnectionManager().ServerName = serverName;

                // Visibility must be computed here, because QueryContextMenu only reads the
                // Visible flag already stored on each item.
                _menuManager.CalculateVisibility(_extContext);
            }
            catch (Exception e)
            {
                // Cleared so that no partial selection remains for a later InvokeCommand.
                _extContext.SelectedObjects = null;
                GetLogger().ErrorException("Error occurs while geting the ADUC objects info.", e);
                Marshal.ThrowExceptionForHR(WinError.E_FAIL);
            }
        }

        /// <summary>
        /// Returns a success HRESULT whose code part is the highest used offset plus one, which
        /// tells the host how many command ids from idCmdFirst this handler claims.
        /// </summary>
        public int QueryContextMenu(IntPtr hMenu, uint iMenu, uint idCmdFirst, uint idCmdLast, uint uFlags)
        {
            GetLogger().Trace("QueryContextMenu>>");
            GetLogger().Trace("hMenu {0}, iMenu {1}, idCmdFirst {2}, idCmdLast {3} , uFlags {4}",
                hMenu.ToString("X"), iMenu.ToString("X"), idCmdFirst.ToString("X"),
                idCmdLast.ToString("X"), uFlags.ToString("X"));

            // With CMF_DEFAULTONLY only the default verb is wanted, so nothing is added and zero
            // ids are claimed.
            if ((uFlags & NativeConstants.CMF_DEFAULTONLY) != 0)
            {
                GetLogger().Trace("IContextMenu.QueryContextMenu-SEVERITY_SUCCESS");
                return WinError.MAKE_HRESULT(0, 0, 0);
            }

            uint maxCmdId = 0;
            uint cmdId = idCmdFirst;

            // Ids come from each item's own Id rather than from a counter, and maxCmdId also
            // counts hidden items, so offsets stay fixed whatever is visible. Example: idCmdFirst
            // 0x7000 and items with Ids 0, 1 and 3 give command ids 0x7000, 0x7001 and 0x7003, and
            // the result code is 0x7003 - 0x7000 + 1 = 4.
            foreach (MenuItemData itemData in _menuManager.GetMenuItems())
            {
                var menuItemInfo = new MENUITEMINFO();
                // The Win32 call reads cbSize to know which structure layout it was given.
                menuItemInfo.cbSize = (uint)Marshal.SizeOf(menuItemInfo);
                menuItemInfo.fMask = MIIM.MIIM_STATE
                                     | MIIM.MIIM_ID
                                     | MIIM.MIIM_STRING
                                     | MIIM.MIIM_BITMAP
                                     | MIIM.MIIM_FTYPE;

                cmdId = idCmdFirst + (uint)itemData.Id;
                menuItemInfo.wID = cmdId;
                maxCmdId = Math.Max(maxCmdId, menuItemInfo.wID);
                GetLogger().Trace("MenuID {0}", menuItemInfo.wID.ToString("X"));

                menuItemInfo.fType = MFT.MFT_STRING;
                menuItemInfo.dwTypeData = itemData.MenuDisplayName;
                menuItemInfo.fState = MFS.MFS_ENABLED;
                menuItemInfo.hbmpItem = menuBmp;

                if (itemData.Visible)
                {
                    // Each visible item is inserted by position at iMenu, so an item inserted
                    // later sits above the ones before it. A failed insert stops the loop and
                    // returns the last Win32 error as an HRESULT; items already inserted stay in
                    // the menu.
                    if (!NativeMethods.InsertMenuItem(hMenu, iMenu, true, ref menuItemInfo))
                    {
                        var errCode = Marshal.GetHRForLastWin32Error();
                        GetLogger().Error("NativeMethods.InsertMenuItem. Error code: {0}", errCode);
                        return errCode;
                    }
                }
            }

            GetLogger().Trace("QueryContextMenu<<");
            return WinError.MAKE_HRESULT(0, 0, maxCmdId - idCmdFirst + 1);
        }


        /// <summary>
        /// Runs the chosen item's OnClick with the shared context. The verb is read as a number and
        /// looked up as the item Id, which is the offset from idCmdFirst. Every exception,
        /// including the E_FAIL raised for an unknown id, is caught and logged here, so the host
        /// never sees a failure from this method.
        /// </summary>
        public void InvokeCommand(IntPtr pici)
        {
            GetLogger().Trace("IContextMenu.InvokeCommand>>");
            try
            {
                var myCmdInfo = (CMINVOKECOMMANDINFO)Marshal.PtrToStructure(pici, typeof(CMINVOKECOMMANDINFO));

                MenuItemData command = _menuManager.GetCommand((uint)myCmdInfo.verb.ToInt32());
                if (command != null)
                {
                    command.OnClick(_extContext);
                }
                else
                {
                    GetLogger().Error("IContextMenu.InvokeCommand.E_FAIL");
                    Marshal.ThrowExceptionForHR(WinError.E_FAIL);
                }
            }
            catch (Exception e)
            {
                GetLogger().Error("IContextMenu.InvokeCommand.E_FAIL", e.Message);
            }

            GetLogger().Trace("IContextMenu.InvokeCommand <<");
        }


        /// <summary>
        /// Only uFlags 5, the Unicode help-text request (GCS_HELPTEXTW), is answered. Other
        /// requests leave pszName untouched, and unknown ids are only logged.
        /// </summary>
        public void GetCommandString(UIntPtr idCmd, uint uFlags, IntPtr pReserved, StringBuilder pszName, uint cchMax)
        {
            GetLogger().Trace("IContextMenu.GetCommandString");
            MenuItemData command = _menuManager.GetCommand(idCmd.ToUInt32());

            if (command != null)
            {
                if (uFlags == 5u)
                {
                    // cchMax counts the terminating null, so the text may use at most cchMax - 1
                    // characters. For example, a 40-character help string needs a cchMax of at
                    // least 41.
                    if (command.MenuHelpString.Length > cchMax - 1)
                    {
                        GetLogger().Error("STRSAFE_E_INSUFFICIENT_BUFFER");
                        Marshal.ThrowExceptionForHR(WinError.STRSAFE_E_INSUFFICIENT_BUFFER);
                    }
                    else
                    {
                        pszName.Clear();
                        pszName.Append(command.MenuHelpString);
                    }
                }
            }
            else
            {
                GetLogger().Error("Menu command ({0}) is unknown.", idCmd.ToUInt32());
            }
        }


        /// <summary>
        /// Shuts down NLog output and drops the shared logger.
        /// </summary>
        private static void TurnOffLogging(object sender, EventArgs args)
        {
            Nloger.TurnOffLoging();
            _logger = null;
        }

        /// <summary>
        /// Suspends one user without the menu. Silent mode and the configuration from configFile
        /// are set before the arguments are checked, so they stay on the context even when a check
        /// throws.
        /// </summary>
        public void SuspendUser(string servername, string objectDn, string user, string password, string configFile)
        {
            _extContext.IsSilentMode = true;
            _extContext.Configuration = ConfigManager.LoadConfiguration(configFile);

            GetLogger().Trace("SuspendUser>>");
            if (string.IsNullOrWhiteSpace(servername))
            {
                throw new Exception("Server name (DC) wasn't specified.");
            }

            if (string.IsNullOrWhiteSpace(objectDn))
            {
                throw new Exception("Object DN wasn't specified.");
            }

            string objectPath = "LDAP://" + servername + "/" + objectDn;
            // Replaces whatever selection Initialize parsed with a single user object, marked as
            // neither ADLDS nor advanced mode.
            _extContext.SelectedObjects = new List<ADUCObjectInfo> {
                new ADUCObjectInfo
                {
                    IsADLDS = false,
                    IsAdvancedMode = false,
                    ObjectClass = "user",
                    ObjectPath = objectPath
                }
            };

            ConnectionManager connectionManager = _extContext.GetConnectionManager();
            connectionManager.ServerName = servername;

            // A password starting with "[MAP]-" is not used as a password: the text after those
            // six characters goes to InitFromMap. Otherwise user and password are applied only
            // when a user is given. With neither, no credentials are set here and the connection
            // manager keeps whatever it already had.
            if (!string.IsNullOrWhiteSpace(password) && password.StartsWith("[MAP]-"))
            {
                connectionManager.InitFromMap(password.Substring(6));
            }
            else if (!string.IsNullOrWhiteSpace(user))
            {
                connectionManager.UserName = user;
                connectionManager.Password = password;
            }

            var admgr = new ADOperationsMgr(connectionManager);
            // The report settings are copied from the configuration so that the policy configs
            // collected below carry them.
            var model = new UserSuspendDialogViewModel
            {
                Context = _extContext,
                ADMgr = admgr,
                SaveReportsData = _extContext.Configuration.SaveReportsData,
                SaveReports = _extContext.Configuration.SaveReports,
                SaveReportToAd = _extContext.Configuration.SaveReportToAd,
                ReportsFolder = _extContext.Configuration.ReportsFolder,
                ReportsDataFolder = _extContext.Configuration.ReportsDataFolder,
            };

            // InitFromPolicyConfigs fills the model before GetPolicyConfigs collects its settings
            // for the suspend run.
            model.InitFromPolicyConfigs();

            _menuManager.OnSuspendOperation(_extContext, model.GetPolicyConfigs());
            GetLogger().Trace("SuspendUser<<");
        }

        /// <summary>
        /// Follows the same flow as SuspendUser, but for undo. It uses the undo report settings,
        /// gives the model no ADOperationsMgr, and writes its trace line before anything else.
        /// </summary>
        public void UndoSuspendUser(string servername, string objectDn, string user, string password, string setPassword, string configFile)
        {
            GetLogger().Trace("UndoSuspendUser>>");
            _extContext.IsSilentMode = true;
            _extContext.Configuration = ConfigManager.LoadConfiguration(configFile);

            if (string.IsNullOrWhiteSpace(servername))
            {
                throw new Exception("Server name (DC) wasn't specified.");
            }

            if (string.IsNullOrWhiteSpace(objectDn))
            {
                throw new Exception("Object DN wasn't specified.");
            }

            string objectPath = "LDAP://" + servername + "/" + objectDn;
            _extContext.SelectedObjects = new List<ADUCObjectInfo> {
                new ADUCObjectInfo
                {
                    IsADLDS = false,
                    IsAdvancedMode = false,
                    ObjectClass = "user",
                    ObjectPath = objectPath
                }
            };

            ConnectionManager connectionManager = _extContext.GetConnectionManager();
            connectionManager.ServerName = servername;

            if (!string.IsNullOrWhiteSpace(password) && password.StartsWith("[MAP]-"))
            {
                GetLogger().Trace("UndoSuspendUser: credentials from map");
                connectionManager.InitFromMap(password.Substring(6));
            }
            else if (!string.IsNullOrWhiteSpace(user))
            {
                connectionManager.UserName = user;
                connectionManager.Password = password;
            }

            var model = new UserUndoSuspendDialogViewModel
            {
                Context = _extContext,
                SaveUndoReportsData = _extContext.Configuration.SaveUndoReportsData,
                SaveUndoReports = _extContext.Configuration.SaveUndoReports,
                SaveUndoReportToAd = _extContext.Configuration.SaveUndoReportToAd,
                UndoReportsFolder = _extContext.Configuration.UndoReportsFolder,
                UndoReportsDataFolder = _extContext.Configuration.UndoReportsDataFolder,
            };

            model.InitFromPolicyConfigs();

            // Set after InitFromPolicyConfigs, so these are the values GetPolicyConfigs reads. A
            // blank setPassword leaves the password settings as InitFromPolicyConfigs set them.
            if (!string.IsNullOrWhiteSpace(setPassword))
            {
                model.Password = setPassword;
                model.ConfirmPassword = setPassword;
                model.SetNewPassword = true;
            }

            _menuManager.OnUndoSuspendOperation(_extContext, model.GetPolicyConfigs());

            GetLogger().Trace("UndoSuspendUser<<");
        }

        /// <summary>
        /// Mirrors SuspendUser, with objectClass "group" and GroupSuspendDialogViewModel.
        /// </summary>
        public void SuspendGroup(string servername, string objectDn, string user, string password, string configFile)
        {
            _extContext.IsSilentMode = true;
            _extContext.Configuration = ConfigManager.LoadConfiguration(configFile);

            GetLogger().Trace("SuspendGroup>>");
            if (string.IsNullOrWhiteSpace(servername))
            {
                throw new Exception("Server name (DC) wasn't specified.");
            }

            if (string.IsNullOrWhiteSpace(objectDn))
            {
                throw new Exception("Object DN wasn't specified.");
            }

            string objectPath = "LDAP://" + servername + "/" + objectDn;
            _extContext.SelectedObjects = new List<ADUCObjectInfo> {
                new ADUCObjectInfo
                {
                    IsADLDS = false,
                    IsAdvancedMode = false,
                    ObjectClass = "group",
                    ObjectPath = objectPath
                }
            };

            ConnectionManager connectionManager = _extContext.GetConnectionManager();
            connectionManager.ServerName = servername;

            if (!string.IsNullOrWhiteSpace(password) && password.StartsWith("[MAP]-"))
            {
                connectionManager.InitFromMap(password.Substring(6));
            }
            else if (!string.IsNullOrWhiteSpace(user))
            {
                connectionManager.UserName = user;
                connectionManager.Password = password;
            }

            var admgr = new ADOperationsMgr(connectionManager);
            var model = new GroupSuspendDialogViewModel
            {
                Context = _extContext,
                ADMgr = admgr,
                SaveReportsData = _extContext.Configuration.SaveReportsData,
                SaveReports = _extContext.Configuration.SaveReports,
                SaveReportToAd = _extContext.Configuration.SaveReportToAd,
                ReportsFolder = _extContext.Configuration.ReportsFolder,
                ReportsDataFolder = _extContext.Configuration.ReportsDataFolder
            };

            model.InitFromPolicyConfigs();

            _menuManager.OnSuspendOperation(_extContext, model.GetPolicyConfigs());
            GetLogger().Trace("SuspendGroup<<");
        }

        /// <summary>
        /// Mirrors UndoSuspendUser for a group, but has no parameter for setting a new password.
        /// </summary>
        public void UndoSuspendGroup(string servername, string objectDn, string user, string password, string configFile)
        {
            GetLogger().Trace("UndoSuspendGroup>>");
            _extContext.IsSilentMode = true;
            _extContext.Configuration = ConfigManager.LoadConfiguration(configFile);

            if (string.IsNullOrWhiteSpace(servername))
            {
                throw new Exception("Server name (DC) wasn't specified.");
            }

            if (string.IsNullOrWhiteSpace(objectDn))
            {
                throw new Exception("Object DN wasn't specified.");
            }

            string objectPath = "LDAP://" + servername + "/" + objectDn;
            _extContext.SelectedObjects = new List<ADUCObjectInfo> {
                new ADUCObjectInfo
                {
                    IsADLDS = false,
                    IsAdvancedMode = false,
                    ObjectClass = "group",
                    ObjectPath = objectPath
                }
            };

            ConnectionManager connectionManager = _extContext.GetConnectionManager();
            connectionManager.ServerName = servername;

            if (!string.IsNullOrWhiteSpace(password) && password.StartsWith("[MAP]-"))
            {
                connectionManager.InitFromMap(password.Substring(6));
            }
            else if (!string.IsNullOrWhiteSpace(user))
            {
                connectionManager.UserName = user;
                connectionManager.Password = password;
            }

            var model = new GroupUndoSuspendDialogViewModel
            {
                Context = _extContext,
                SaveUndoReportsData = _extContext.Configuration.SaveUndoReportsData,
                SaveUndoReports = _extContext.Configuration.SaveUndoReports,
                SaveUndoReportToAd = _extContext.Configuration.SaveUndoReportToAd,
                UndoReportsFolder = _extContext.Configuration.UndoReportsFolder,
                UndoReportsDataFolder = _extContext.Configuration.UndoReportsDataFolder
            };

            model.InitFromPolicyConfigs();

            _menuManager.OnUndoSuspendOperation(_extContext, model.GetPolicyConfigs());
            GetLogger().Trace("UndoSuspendGroup<<");
        }
    }
}
