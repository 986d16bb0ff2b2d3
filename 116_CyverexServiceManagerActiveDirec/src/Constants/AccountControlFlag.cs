namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants
{
    using System;

    /// <summary>
    /// Account control flags to be used with <see cref="Schema.Contracts.Models.GraphObject"/>.
    /// With exception of different kind of accounts, user, server and workstation accounts are user objects.
    /// </summary>
    [Flags]
    public enum AccountControlFlag
    {
        /// <summary>
        /// The logon script executed. This value can be read but not set directly.
        /// </summary>
        ADS_UF_SCRIPT = 0x00000001,
        /// <summary>
        /// The user account is disabled.
        /// </summary>
        ADS_UF_ACCOUNTDISABLE = 0x00000002,
        /// <summary>
        /// The home directory is required.
        /// </summary>
        ADS_UF_HOMEDIR_REQUIRED = 0x00000008,
        /// <summary>
        /// The account is currently locked out. This value can be read but not set directly.
        /// </summary>
        ADS_UF_LOCKOUT = 0x00000010,
        /// <summary>
        /// No password is required.
        /// </summary>
        ADS_UF_PASSWD_NOTREQD = 0x00000020,
        /// <summary>
        /// The user cannot change the password. This value can be read but not set directly.
        /// </summary>
        ADS_UF_PASSWD_CANT_CHANGE = 0x00000040,
        /// <summary>
        /// The user can send an encrypted password.
        /// Use of this flag is only recommended for Unix compatibility.
        /// Depending on the encryption level of your environment, storing passwords by using encryption may affect Kerberos authentication
        /// </summary>
        ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x00000080,
        /// <summary>
        /// This is an account for users whose primary account is in another domain.
        /// This account provides user access to this domain, but not to any domain that trusts this domain.
        /// This is sometimes referred to as a local user account.
        /// </summary>
        ADS_UF_TEMP_DUPLICATE_ACCOUNT = 0x00000100,
        /// <summary>
        /// This is a default account type that represents a typical user.
        /// </summary>
        ADS_UF_NORMAL_ACCOUNT = 0x00000200,
        /// <summary>
        /// This is a permit to trust account for a system domain that trusts other domains.
        /// </summary>
        ADS_UF_INTERDOMAIN_TRUST_ACCOUNT = 0x00000800,
        /// <summary>
        /// This is a computer account for a computer that is running Microsoft Windows NT 4.0 Workstation, Microsoft Windows NT 4.0 Server,
        /// Microsoft Windows 2000 Professional, or Windows 2000 Server and is a member of this domain.
        /// </summary>
        ADS_UF_WORKSTATION_TRUST_ACCOUNT = 0x00001000,
        /// <summary>
        /// This is a computer account for a domain controller that is a member of this domain.
        /// </summary>
        ADS_UF_SERVER_TRUST_ACCOUNT = 0x00002000,
        /// <summary>
        /// Represents the password, which should never expire on the account
        /// </summary>
        ADS_UF_DONT_EXPIRE_PASSWD = 0x00010000,
        /// <summary>
        /// This is a Microsoft Passport account for MNS.
        /// MNS is a distributed authentication service for the MSN 2.0 Web service.
        /// </summary>
        ADS_UF_MNS_LOGON_ACCOUNT = 0x00020000,
        /// <summary>
        /// The account needs smart-card for authentication.
        /// </summary>
        ADS_UF_SMARTCARD_REQUIRED = 0x00040000,
        /// <summary>
        /// The account is automatically trusted for kerberos delegation (old syntax).
        /// </summary>
        ADS_UF_TRUSTED_FOR_DELEGATION = 0x00080000,
        /// <summary>
        /// The account is not delegated even when specified using kerberos delegation.
        /// </summary>
        ADS_UF_NOT_DELEGATED = 0x00100000,
        /// <summary>
        /// The account needs only DES encryption for kerberos tickets.
        /// </summary>
        ADS_UF_USE_DES_KEY_ONLY = 0x00200000,
        /// <summary>
        /// The account does not require Kerberos authentication.
        /// When the flag is off or not has value, the service automatically sets up the user account to require Kerberos preauthentication.
        /// </summary>
        ADS_UF_DONT_REQUIRE_PREAUTH = 0x00400000,
        /// <summary>
        /// The password for the account has expired.
        /// This value can be read but not set directly.
        /// When the account is enabled, it is advised to set the userAccountControl to ADS_UF_DONT_REQUIRE_PREAUTH without the ADS_UF_DONT_EXPIRE_PASSWD
        /// or ADS_UF_PASSWORD_EXPIRED flags to allow the account to continue to function.
        /// </summary>
        ADS_UF_PASSWORD_EXPIRED = 0x00800000,
        /// <summary>
        /// The account is enabled for delegation. This is a security-sensitive setting. Accounts with this option enabled should be strictly controlled.
        /// This setting enables a service running under the account to assume a client identity and authenticate as that user to other remote servers on the network.
        /// </summary>
        ADS_UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x01000000,
    }
}
