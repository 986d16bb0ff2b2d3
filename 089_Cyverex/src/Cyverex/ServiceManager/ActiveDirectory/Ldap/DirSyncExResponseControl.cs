using System.DirectoryServices.Protocols;

namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{
    /// <summary>
    /// Returns changes, per object modify timestamps and addition, modification and removal of objects.
    /// </summary>
    public class DirSyncExResponseControl : DirectoryControl
    {
        /// <summary>
        /// The OID is fixed; the decoded cookie, more-data flag and size come from the caller that
        /// parsed the control value.
        /// </summary>
        internal DirSyncExResponseControl(byte[] cookie, bool moreData, int resultSize, bool criticality, byte[] controlValue) : base(Oid, controlValue, criticality, true)
        {
            dirsyncCookie = cookie;
            MoreData = moreData;
            ResultSize = resultSize;
        }

        private readonly byte[] dirsyncCookie;

        /// <summary>
        /// Cookies contain cursors which is used to track changes.
        /// </summary>
        public byte[] Cookie
        {
            // Null becomes an empty array, so callers can store it without a null check.
            get
            {
                if (dirsyncCookie != null)
                {
                    return dirsyncCookie;
                }
                else
                {
                    return new byte[] { };
                }
            }
        }

        /// <summary>
        /// More data available.
        /// </summary>
        public bool MoreData { get; }

        /// <summary>
        /// result size
        /// </summary>
        public int ResultSize { get; }

        public const string Oid = "1.2.840.113556.1.4.2090";
    }
}
