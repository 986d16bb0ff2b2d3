using Cyverex.SuspendTool.Extension.AD;
using Cyverex.SuspendTool.Extension.Misc;
using System;
using System.Collections.Generic;
using NLog;

namespace Cyverex.SuspendTool.Extension
{
  public class ExtensionContext
    {

        /// <summary>
        /// Повний список вибраних обєктів в ADUC
        /// </summary>
        private IList<ADUCObjectInfo> _listSelectedItems = null;

        /// <summary>
        /// Не відображати жодних питань при виконанні операцій
        /// </summary>
        public bool IsSilentMode { get; set; }

    private readonly ConnectionManager _connectionmanager = new ConnectionManager();
    private ADUCBindHelper bindHelper = new ADUCBindHelper();
      /// <summary>
      /// Questions are shown by default until a caller turns on silent mode.
      /// </summary>
      public ExtensionContext()
        {
            IsSilentMode = false;
        }


        public ConnectionManager GetConnectionManager(){return _connectionmanager;}

        /// <summary>
        /// List of selected objects
        /// </summary>
        public IList<ADUCObjectInfo> SelectedObjects
        {
            get { return _listSelectedItems; }
            set { _listSelectedItems = value; }
        }

        /// <summary>
        /// Configuration
        /// </summary>
        public ToolConfiguration Configuration { get; set; }
       

        /// <summary>
        /// Return objectClass of selected object, first in the list.
        /// </summary>
        /// <returns>Return objectClass of selected object, first in the list.
        /// </returns>
        public string GetObjecClass()
        {
            // Only the first selected object is consulted, even when several are selected; null or
            // an empty list gives null.
            if (_listSelectedItems !=null && _listSelectedItems.Count>=1)
            {
                return _listSelectedItems[0].ObjectClass;
            }
            return null;
        }


        /// <summary>
        /// Return object path of selected object, first in the list.
        /// </summary>
        /// <returns>Returns object path of selected object, first in the list.</returns>
        public string GetObjectPath()
        {
            // Same rule as GetObjecClass: first item only, null when nothing is selected.
            if (_listSelectedItems != null && _listSelectedItems.Count >= 1)
            {
                return _listSelectedItems[0].ObjectPath;
            }
            return null;
        }

        public void RefreshADUC()
        {
            // Asks the console to reload its view after directory changes.
            bindHelper.RefreshCommand();
        }

        /// <summary>
        /// Calculates Server and Domain of the selected object
        /// </summary>
        /// <param name="server">Server</param>
        /// <param name="domain">Domain</param>
        /// <returns>Return false if operation wasn't succeeded</returns>
        public bool GetSelectedObjectServerDomainInfo(out string server, out string domain)
        {
           // On any failure both outputs stay empty strings rather than null, so callers must
           // check the return value rather than the outputs.
           ADUCMenuExtension.GetLogger().Trace("GetSelectedObjectServerDomainInfo");
            server = string.Empty;
            domain = string.Empty;

            // Дістаємо шлях до об'єкту
            string path = this.GetObjectPath();
            // With no selection there is nothing to parse, so this returns false before the try
            // without logging.
            if (path==null)
            {
                return false;
            }

            try
            {

                string protocol;
                string sserver;
                string dn;
                // Витягуємо назву сервера AD
                DNPathHelpers.ParseAdsPathS(path, out protocol, out sserver, out dn);
                domain = DistinguishedName.GetDomainDN(dn) ;
                server = sserver;
                {
                    ADUCMenuExtension.GetLogger().Trace(string.Format("Server:{0}, Domain:{1}", server, domain));
                }
            }
            catch (Exception e)
            {
              // A path that fails to parse is logged and reported as false instead of reaching the
              // caller as an exception.
              ADUCMenuExtension.GetLogger().ErrorException("GetSelectedObjectServerDomainInfo>>", e);

                return false;
            }          
            return true;
        }
    }
}
