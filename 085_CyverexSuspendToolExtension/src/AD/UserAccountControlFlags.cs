/*
 * Bit masks for the userAccountControl attribute, one bit per constant, so flags are tested with
 * (value & flag) != 0 and combined with |. Every value fits in int, matching the attribute's
 * signed 32-bit storage.
 */
namespace Cyverex.SuspendTool.Extension.AD
{
    public static class UserAccountControlFlags
    {
        public const int ADS_UF_ACCOUNT_DISABLE = 0x0002;
        public const int ADS_UF_HOMEDIR_REQUIRED = 0x0008;
        public const int ADS_UF_LOCKOUT = 0x0010;
        public const int ADS_UF_PASSWD_NOTREQD = 0x0020;
        public const int ADS_UF_PASSWD_CANT_CHANGE = 0x0040;
        public const int ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x0080;
        /// <summary>
        /// An enabled user typically reads 0x200; OR-ing ADS_UF_ACCOUNT_DISABLE gives 0x202, (0x202
        /// &amp; 0x0002) != 0 detects it, and 0x202 &amp; ~0x0002 restores 0x200.
        /// </summary>
        public const int ADS_UF_NORMAL_ACCOUNT = 0x0200;
        public const int ADS_UF_INTERDOMAIN_TRUST_ACCOUNT = 0x0800;
        public const int ADS_UF_WORKSTATION_TRUST_ACCOUNT = 0x1000;
        public const int ADS_UF_SERVER_TRUST_ACCOUNT = 0x2000;
        public const int ADS_UF_DONT_EXPIRE_PASSWD = 0x10000;
        public const int ADS_UF_MNS_LOGON_ACCOUNT = 0x20000;
        public const int ADS_UF_SMARTCARD_REQUIRED = 0x40000;
        public const int ADS_UF_TRUSTED_FOR_DELEGATION = 0x80000;
        public const int ADS_UF_NOT_DELEGATED = 0x100000;
        public const int ADS_UF_USE_DES_KEY_ONLY = 0x200000;
        public const int ADS_UF_DONT_REQUIRE_PREAUTH = 0x400000;
        public const int ADS_UF_PASSWORD_EXPIRED = 0x800000;
        public const int ADS_UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x1000000;
        public const int ADS_UF_NO_AUTH_DATA_REQUIRED = 0x2000000;
        public const int ADS_UF_PARTIAL_SECRETS_ACCOUNT = 0x4000000;
    }
}
