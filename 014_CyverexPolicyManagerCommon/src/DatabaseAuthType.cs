using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Implicit values run from 0 to 3. Windows is zero, so an unset field reads as Windows. Append
    /// new members to keep the existing numbers.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum DatabaseAuthType {
        /// <summary>
        /// Windows NT Integrated Security
        /// </summary>
        [EnumMember]Windows,
        /// <summary>
        /// SQL User ID and Password
        /// </summary>
        [EnumMember]SqlServer,
        /// <summary>
        /// Azure / Entra ID User Name and Password
        /// </summary>
        [EnumMember]MicrosoftEntraPassword,
        /// <summary>
        /// Azure Passwordless Authentications
        /// </summary>
        [EnumMember]PasswordlessAzureSql
    }
}
