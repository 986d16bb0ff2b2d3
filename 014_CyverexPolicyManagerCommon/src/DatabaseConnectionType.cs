using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Members take implicit values 0 and 1, so reordering them changes their numbers.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum DatabaseConnectionType {
        /// <summary>
        /// SQL Server Database
        /// </summary>
        [EnumMember]SqlServer,

        /// <summary>
        /// Azure SQL Server instance
        /// </summary>
        [EnumMember]AzureSql
    }
}
