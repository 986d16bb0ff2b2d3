using NLog;

namespace Cyverex.PolicyManager
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using Microsoft.Win32.SafeHandles;
    using SecurityResources;

    public static class LogonUserHelper
    {
        /// <summary>
        /// LSA policy access-mask bits; AddUserRight ORs CreateAccount, CreatePrivilege and
        /// LookupNames into the mask it passes to LsaOpenPolicy.
        /// </summary>
        [Flags]
        enum AccessRights : uint
        {
            PolicyViewLocalInformation = 0x00000001,
            PolicyViewAuditInformation = 0x00000002,
            PolicyGetPrivateInformation = 0x00000004,
            PolicyTrustAdmin = 0x00000008,
            PolicyCreateAccount = 0x00000010,
            PolicyCreateSecret = 0x00000020,
            PolicyCreatePrivilege = 0x00000040,
            PolicySetDefaultQuotaLimits = 0x00000080,
            PolicySetAuditRequirements = 0x00000100,
            PolicyAuditLogAdmin = 0x00000200,
            PolicyServerAdmin = 0x00000400,
            PolicyLookupNames = 0x00000800,
            PolicyNotification = 0x00001000,
            All = 0x0001FFFF,
        }

        /// <summary>
        /// Passed by ref to LsaOpenPolicy, so the field order must match the native layout;
        /// AddUserRight leaves every field zero.
        /// </summary>
        struct LSA_OBJECT_ATTRIBUTES
        {
            internal Int32 Length;
            internal IntPtr RootDirectory;
            internal IntPtr ObjectName;
            internal Int32 Attributes;
            internal IntPtr SecurityDescriptor;
            internal IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters. A zeroed instance, with a null
        /// Buffer, is what AddUserRight passes as the system name.
        /// </summary>
        struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Logon type and provider values for LogonUser; LogonAccount uses 9 for remote logons and
        /// 4 otherwise, always with provider 3.
        /// </summary>
        private const int LOGON32_LOGON_BATCH = 4;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;


        /// <summary>
        /// The token comes back as a SafeFileHandle so it can be closed through Dispose;
        /// SetLastError lets callers read the Win32 error after a failure.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LogonUser(
            String lpszUsername,
            String lpszDomain,
            String lpszPassword,
            Int32 dwLogonType,
            Int32 dwLogonProvider,
            out SafeFileHandle hToken);

        /// <summary>
        /// Returns an NTSTATUS rather than a Win32 error, so results go through
        /// LsaNtStatusToWinError before being thrown.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        static extern uint LsaAddAccountRights(IntPtr policyHandle, IntPtr accountSid, LSA_UNICODE_STRING[] userRights, UInt32 countOfRights);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, Int32 desiredAccess, out IntPtr policyHandle);

        /// <summary>
        /// Called twice by AddUserRight: first with empty buffers to learn the sizes, then with
        /// buffers of those sizes.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
            string systemName,
            string accountName,
            IntPtr securityIdentifier,
            ref int securityIdentifierSize,
            StringBuilder domainName,
            ref int domainNameSize,
            ref int accountType);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        static extern uint LsaClose(IntPtr ObjectHandle);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        static extern uint LsaNtStatusToWinError(uint statusCode);


        /// <summary>
        /// Always requests a remote (new-credentials) logon and throws on failure. For an empty
        /// user, LogonAccount reports success without setting the identity, so null is returned.
        /// </summary>
        public static WindowsIdentity CreateWinIdentity(string user, string password)
        {
            PolicyManagerWindowsService.GetLog().Trace("CreateWinIdentity>>");
            WindowsIdentity windowsIdentity = null;
            bool remoteLogon = true;
            if (!LogonAccount(user, password, remoteLogon, ref windowsIdentity))
            {
                PolicyManagerWindowsService.GetLog().Error(String.Format("Failed to logon with account:'{0}'", user));
                throw new Exception(String.Format("Failed to logon with account: '{0}'", user));
            }
            PolicyManagerWindowsService.GetLog().Trace("CreateWinIdentity<<");
            return windowsIdentity;
        }

        public static void AddUserRight(string accountName, string userRightName)
        {
            PolicyManagerWindowsService.GetLog().Trace("AddUserRight>>");

            // Empty inputs return silently without granting anything or throwing.
            if (String.IsNullOrEmpty(accountName) || String.IsNullOrEmpty(userRightName))
            {
                return;
            }

            IntPtr securityIdentifier = IntPtr.Zero;
            int sidLength = 0;
            StringBuilder domainName = new StringBuilder();
            int domainNameSize = 0;
            int accountType = 0;
            int error = 0;

            // First call is to determine the size of the SID and the domainName
            LookupAccountName(null,
                              accountName,
                              securityIdentifier,
                              ref sidLength,
                              domainName,
                              ref domainNameSize,
                              ref accountType);

            // The first call's return value is ignored; only the sizes it wrote back into
            // sidLength and domainNameSize are used to allocate the real buffers.
            domainName = new StringBuilder(domainNameSize);
            // Unmanaged SID buffer; it is freed explicitly before each throw below and after
            // LsaClose.
            securityIdentifier = Marshal.AllocHGlobal(sidLength);

            // The actual SID and domain name is retrieved
            PolicyManagerWindowsService.GetLog().Trace("LookupAccountName");
            bool success = LookupAccountName(null,
                  accountName,
                  securityIdentifier,
                  ref sidLength,
                  domainName,
                  ref domainNameSize,
                  ref accountType);
            PolicyManagerWindowsService.GetLog().Trace("LookupAccountName:{0}", success);
            if (!success)
            {
                error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(securityIdentifier);

                PolicyManagerWindowsService.GetLog().Trace("LookupAccountName - GetLastWin32Error:{0}", error);
                throw new Win32Exception(error);
            }

            // A zeroed name with a null buffer makes LsaOpenPolicy open the local machine's
            // policy.
            LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();
            AccessRights desiredAccess =
                AccessRights.PolicyCreateAccount
                | AccessRights.PolicyCreatePrivilege
                | AccessRights.PolicyLookupNames;
            IntPtr policyHandle = IntPtr.Zero;

            LSA_OBJECT_ATTRIBUTES objectAttributes = new LSA_OBJECT_ATTRIBUTES();
            objectAttributes.Length = 0;
            objectAttributes.RootDirectory = IntPtr.Zero;
            objectAttributes.Attributes = 0;
            objectAttributes.SecurityDescriptor = IntPtr.Zero;
            objectAttributes.SecurityQualityOfService = IntPtr.Zero;

            PolicyManagerWindowsService.GetLog().Trace("LsaOpenPolicy");
            uint hr = LsaOpenPolicy(ref systemName, ref objectAttributes, (int)desiredAccess, out policyHandle);
            PolicyManagerWindowsService.GetLog().Trace("LsaOpenPolicy:{0}", hr);
            // Any nonzero NTSTATUS is treated as failure and converted to a Win32 code for the
            // exception.
            if (hr != 0)
            {
                error = (int)LsaNtStatusToWinError(hr);
                Marshal.FreeHGlobal(securityIdentifier);

                PolicyManagerWindowsService.GetLog().Trace("LsaOpenPolicy - GetLastWin32Error:{0}", error);
                throw new Win32Exception(error);
            }

            LSA_UNICODE_STRING[] userRights = new LSA_UNICODE_STRING[1];
            userRights[0] = new LSA_UNICODE_STRING();
            userRights[0].Buffer = Marshal.StringToHGlobalUni(userRightName);
            // Byte counts for UTF-16: "SeBatchLogonRight" has 17 characters, giving Length 34 and
            // MaximumLength 36, which covers the terminator written by StringToHGlobalUni.
            userRights[0].Length = (UInt16)(userRightName.Length * 2);
            userRights[0].MaximumLength = (UInt16)((userRightName.Length + 1) * 2);

            PolicyManagerWindowsService.GetLog().Trace("LsaAddAccountRights");
            hr = LsaAddAccountRights(policyHandle, securityIdentifier, userRights, 1);
            PolicyManagerWindowsService.GetLog().Trace("LsaAddAccountRights:{0}", hr);

            // The policy handle is closed before the add result is checked. A close failure is
            // thrown first and hides any add failure.
            uint lsaResult = LsaClose(policyHandle);
            PolicyManagerWindowsService.GetLog().Trace("LsaAddAccountRights - lsaResult2:{0}", lsaResult);
            Marshal.FreeHGlobal(securityIdentifier);

            if (lsaResult != 0)
            {
                error = (int)LsaNtStatusToWinError(lsaResult);
                throw new Win32Exception(error);
            }

            // A zero status converts to zero, so a successful add passes this check.
            error = (int)LsaNtStatusToWinError(hr);
            if (error != 0)
            {
                throw new Win32Exception(error);
            }

            PolicyManagerWindowsService.GetLog().Trace("AddUserRight<<");
        }

        /// <summary>
        /// An empty account returns true and leaves windowsIdentity as it was. With remoteLogon
        /// set, the new-credentials logon type is used; otherwise a batch logon is used, which can
        /// trigger the grant-and-retry in TryLogonUser.
        /// </summary>
        public static bool LogonAccount(string accountName, string accountPassword, bool remoteLogon, ref WindowsIdentity windowsIdentity)
        {
            PolicyManagerWindowsService.GetLog().Trace("LogonAccount>>, User:{0}", accountName);
            if (String.IsNullOrEmpty(accountName))
            {
                return true;
            }

            int dwLogonType = remoteLogon ? LOGON32_LOGON_NEW_CREDENTIALS : LOGON32_LOGON_BATCH;
            int dwLogonProvider = LOGON32_PROVIDER_WINNT50;

            string account = accountName;
            string domain = null;
            // Example: "CORP\svc" gives domain "CORP" and account "svc". A name with no backslash,
            // or with more than one such as "a\b\c", is passed whole with a null domain.
            string[] credentialPath = accountName.Split(new char[] { '\\' });
            if (credentialPath.Length == 2)
            {
                domain = credentialPath[0];
                account = credentialPath[1];
            }

            SafeFileHandle safeHandle;
            if (!TryLogonUser(account, domain, accountPassword, dwLogonType, dwLogonProvider, out safeHandle))
            {
                PolicyManagerWindowsService.GetLog().Error("TryLogonUser - Failed, User:{0}", accountName);
                return false;
            }
            else
            {
                // The WindowsIdentity constructor duplicates the token, so the handle can be
                // disposed immediately afterwards.
                windowsIdentity = new WindowsIdentity(safeHandle.DangerousGetHandle());
                safeHandle.Dispose();
            }

            PolicyManagerWindowsService.GetLog().Trace("LogonAccount<<, User:{0}", accountName);
            return true;
        }

        /// <summary>
        /// Chooses a batch logon when dnsName resolves to an address of this machine and a
        /// new-credentials logon otherwise; an empty account returns true without logging on.
        /// </summary>
        public static bool LogonAccount(string dnsName, string accountName, string accountPassword, ref WindowsIdentity windowsIdentity)
        {
            if (String.IsNullOrEmpty(accountName))
            {
                return true;
            }

            if (LogonUserHelper.IsLocalHost(dnsName))
                return LogonAccount(accountName, accountPassword, false, ref windowsIdentity);
            else
                return LogonAccount(accountName, accountPassword, true, ref windowsIdentity);
        }

        /// <summary>
        /// Returns false when the first LogonUser call fails, unless the logon type is batch. In
        /// that case it grants the batch logon right and retries once, and only a successful retry
        /// gives true. Exceptions from the lookup or the grant are logged and swallowed, so the
        /// result stays false.
        /// </summary>
        public static bool TryLogonUser(string account, string domain, string accountPassword, Int32 dwLogonType, Int32 dwLogonProvider, out SafeFileHandle safeHandle)
        {

            PolicyManagerWindowsService.GetLog().Trace("TryLogonUser>>, User:{0}", account);
            bool ret = true;
            if (!LogonUser(account, domain, accountPassword, dwLogonType, dwLogonProvider, out safeHandle))
            {
                ret = false;
                if (dwLogonType == LOGON32_LOGON_BATCH)
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(account))
                        {
                            NTAccount usr = null;
                            if (String.IsNullOrEmpty(domain))
                            {
                                usr = new NTAccount(account);
                            }
                            else
                            {
                                usr = new NTAccount(domain, account);
                            }

                            // NTAccount.Value yields "domain\account" or the bare account name,
                            // which AddUserRight then resolves to a SID.
                            AddUserRight(usr.Value, "SeBatchLogonRight");
                        }

                        // The retry runs even when account is empty and no right was granted.
                        if (LogonUser(account, domain, accountPassword, dwLogonType, dwLogonProvider, out safeHandle))
                        {
                            ret = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        PolicyManagerWindowsService.GetLog().Error(ex, "LogonUser Failed:");
                    }

                }
            }

            PolicyManagerWindowsService.GetLog().Trace("TryLogonUser<<, User:{0}", account);
            return ret;
        }

        /// <summary>
        /// Resolves both the given name and the local host, where an empty host name returns this
        /// machine's addresses, and reports true on the first shared address. If resolution throws,
        /// an array stays empty and the result is false.
        /// </summary>
        private static bool IsLocalHost(string dnsName)
        {
            PolicyManagerWindowsService.GetLog().Trace("IsLocalHost>> dns:{0}", dnsName);
            IPAddress[] serverIPs = new IPAddress[0];
            IPAddress[] localHostIPs = new IPAddress[0];
            try
            {
                serverIPs = Dns.GetHostAddresses(dnsName);
                localHostIPs = Dns.GetHostAddresses(string.Empty);
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "IsLocalHost");
            }

            foreach (IPAddress serverIP in serverIPs)
            {
                foreach (IPAddress localHostIP in localHostIPs)
                {
                    // IPAddress equality compares address bytes and family, so an IPv4 address
                    // never matches an IPv6 one.
                    if (object.Equals(serverIP, localHostIP))
                    {
                        PolicyManagerWindowsService.GetLog().Trace("IsLocalHost<< TRUE");
                        return true;
                    }
                }
            }
            PolicyManagerWindowsService.GetLog().Trace("IsLocalHost<< FALSE");
            return false;
        }
    }
}
