using System;
using System.Collections.Generic;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Proxies;
using Cyverex.PolicyManager.Common.Replication;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// The calls of the dialogs that read the service's databases and files, check for updates and set up the
    /// Microsoft 365 account. None has a try block: their callers catch the service's errors and show them in the
    /// dialog itself.
    /// </summary>
    public partial class CommunicationMgr
    {
        private FileApiClient GetFileApiClient()
        {
            var channel = new FileApiClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        private ProductUpdateApiClient GetProductUpdateApiClient()
        {
            var channel = new ProductUpdateApiClient(ConnectionType, ServerName, TcpPort);

            if (channel.ClientCredentials != null && UserCredentials != null && !string.IsNullOrWhiteSpace(UserCredentials.UserName))
            {
                channel.ClientCredentials.Windows.ClientCredential = UserCredentials;
            }
            channel.AdminPrincipal = AdminPrincipal;
            return channel;
        }

        /// <summary>The file size of one of the service's databases, in bytes.</summary>
        public long GetDbSize(DbType dbType)
        {
            long ret = 0;
            GetSettingsManagerClient().Using(channel => { ret = channel.GetDbSize(dbType); });
            return ret;
        }

        public TestDbConnectionResult TestDbConnection(HighAvailabilitySettings settings, DbTestScenariousFlagsEnum scenario)
        {
            TestDbConnectionResult ret = null;
            GetReplicationClient().Using(channel => { ret = channel.TestDbConnection(settings, scenario); });
            return ret;
        }

        public HAOperationresult InitHAOperation(HAOperationContext context)
        {
            HAOperationresult ret = null;
            GetReplicationClient().Using(channel => { ret = channel.InitHAOperation(context); });
            return ret;
        }

        public HAOperation GetHAOperationStatus(Guid operationId)
        {
            HAOperation ret = null;
            GetReplicationClient().Using(channel => { ret = channel.GetHAOperationStatus(operationId); });
            return ret;
        }

        public AsyncOperationResponse CheckForUpdatesAsync()
        {
            AsyncOperationResponse ret = null;
            GetProductUpdateApiClient().Using(channel => { ret = channel.CheckForUpdatesAsync(); });
            return ret;
        }

        public AsyncOperationResponse CheckAsyncOperation(Guid id)
        {
            AsyncOperationResponse ret = null;
            GetProductUpdateApiClient().Using(channel => { ret = channel.CheckAsyncOperation(id); });
            return ret;
        }

        /// <summary>The folders under a "{root}/..." path of the service; with no path, its roots.</summary>
        public List<FileApiDirectoryItemInfo> ListDirectories(string path)
        {
            List<FileApiDirectoryItemInfo> ret = null;
            GetFileApiClient().Using(channel => { ret = channel.ListDirectories(path, null, null); });
            return ret ?? new List<FileApiDirectoryItemInfo>();
        }

        public List<FileApiFileItemInfo> ListFiles(string path, string searchPattern, int? top)
        {
            List<FileApiFileItemInfo> ret = null;
            GetFileApiClient().Using(channel => { ret = channel.ListFiles(path, searchPattern, top); });
            return ret ?? new List<FileApiFileItemInfo>();
        }

        public FileApiFileContentInfoResponse ReadFile(string path, long? chunkSize, long? offset)
        {
            FileApiFileContentInfoResponse ret = null;
            GetFileApiClient().Using(channel => { ret = channel.ReadFile(path, chunkSize, offset); });
            return ret;
        }

        public void WriteFile(FileApiFileContentInfo contentInfo)
        {
            GetFileApiClient().Using(channel => { channel.WriteFile(contentInfo); });
        }

        /// <summary>
        /// Creates the Microsoft 365 service account and gives it its roles, ConfigureM365's two steps as the account
        /// wizard runs them; returns what the creation step returns (the account's id).
        /// </summary>
        public string CreateM365ServiceAccount(string accessToken, string upn, string password)
        {
            var userId = ConfigureM365(M365ConfigureStep.CreateAccount, accessToken, upn, password);
            ConfigureM365(M365ConfigureStep.AddAccountToRoles, accessToken, upn, password);
            return userId;
        }

        /// <summary>Creates the Microsoft 365 application; returns its application id.</summary>
        public string CreateM365Application(string accessToken)
        {
            return ConfigureM365(M365ConfigureStep.CreateApplication, accessToken, null, null);
        }
    }
}
