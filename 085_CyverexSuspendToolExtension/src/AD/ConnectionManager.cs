using System;
using System.DirectoryServices;
using System.Linq;
using Cyverex.CommonSuspendTransfer;

namespace Cyverex.SuspendTool.Extension.AD
{
    /// <summary>
    /// Binds to directory objects on the chosen domain controller, with the given credentials or,
    /// when none are given, with the current user's.
    /// </summary>
    public class ConnectionManager
    {
        private SchemaHelper _schemaHelper;

        /// <summary>
        /// The domain controller that relative paths are bound on.
        /// </summary>
        public string ServerName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Takes the credentials for ServerName from a suspend map (DomainToScMapClass XML): the
        /// record naming this server, else the record whose domain the server belongs to.
        /// </summary>
        public void InitFromMap(string mapXml)
        {
            var map = DomainToScMapClass.FromXml(mapXml);
            var records = map?.DomainToScMapClassRecords;
            if (records == null || string.IsNullOrWhiteSpace(ServerName))
            {
                return;
            }

            var record = records.FirstOrDefault(r => string.Equals(r.Server, ServerName, StringComparison.OrdinalIgnoreCase))
                ?? records.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Domain) && ServerName.EndsWith("." + r.Domain, StringComparison.OrdinalIgnoreCase));
            if (record != null)
            {
                UserName = record.User;
                Password = record.Pwd;
            }
        }

        /// <summary>
        /// Binds to an object: a full ADsPath as given, or a DN (or RootDSE) on ServerName.
        /// </summary>
        public DirectoryEntry CreateDirectoryEntry(string path, bool pathIsFull)
        {
            string adsPath = pathIsFull ? path : "LDAP://" + ServerName + "/" + path;
            return string.IsNullOrEmpty(UserName)
                ? new DirectoryEntry(adsPath)
                : new DirectoryEntry(adsPath, UserName, Password, AuthenticationTypes.Secure);
        }

        /// <summary>
        /// The schema of the connected forest, read once per connection.
        /// </summary>
        public SchemaHelper GetSchemaHelper()
        {
            return _schemaHelper ?? (_schemaHelper = new SchemaHelper(this));
        }
    }
}
