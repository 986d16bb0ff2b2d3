using System.DirectoryServices.Protocols;

namespace Cyverex.ServiceManager.ActiveDirectory.Ldap
{
    /// <summary>
    /// Starts incremental directory synchronization.
    /// </summary>
    /// <remarks>
    /// Specification: https://learn.microsoft.com/en-us/previous-versions/windows/desktop/ldap/ldap-extended-controls#ldap-dirsync-request-control
    /// </remarks>
    public class DirSyncExRequestControl : DirectoryControl
    {
        /// <summary>
        /// Null is sent as the cookie for an initial sync, since GetValue encodes this field and
        /// not the Cookie getter.
        /// </summary>
        private byte[] dirsyncCookie = null;
        /// <summary>
        /// Default size limit is 1,048,576 bytes, that is 1 MiB per response.
        /// </summary>
        private int attrCount = 1048576;

        /// <summary>
        /// OID for LDAP_SERVER_DIRSYNC_EX_OID.
        /// </summary>
        public DirSyncExRequestControl() : base("1.2.840.113556.1.4.2090", null, true, true)
        {
        }

        /// <summary>
        /// Construct a dirsync control with cookie. For a initial search request, the cookie can safely be set to null.
        /// </summary>        
        /// <param name="cookie">
        /// IDirectorySynchronizationCookie object that contains the cookie for dirsync control.
        /// To start retrieving incremental changes for the first time, that is, from the beginning, specify an instance of the <see cref="DirSyncCookie"/> class whose Cookie property contains an empty byte array. 
        /// In this case, the server ignores the value passed in the <paramref name="option"/> argument of the ObjectSecurity property and instead returns the rights-filtering option with the following flags set:
        /// ROOT_FIRST_ORDER
        /// ANCESTORS_FIRST_ORDER            
        /// </param>
        public DirSyncExRequestControl(byte[] cookie) : this()
        {
            dirsyncCookie = cookie;
        }

        /// <summary>
        /// Construct a dirsync control with cookie and options. For a initial search request, the cookie can safely be set to null.
        /// </summary>
        /// <param name="cookie">
        /// IDirectorySynchronizationCookie object that contains the cookie for dirsync control.
        /// To start retrieving incremental changes for the first time, that is, from the beginning, specify an instance of the <see cref="DirSyncCookie"/> class whose Cookie property contains an empty byte array. 
        /// In this case, the server ignores the value passed in the <paramref name="option"/> argument of the ObjectSecurity property and instead returns the rights-filtering option with the following flags set:
        /// ROOT_FIRST_ORDER
        /// ANCESTORS_FIRST_ORDER            
        /// </param>
        /// <param name="option">DirectorySynchronizationOptions.</param>        
        public DirSyncExRequestControl(byte[] cookie, DirectorySynchronizationOptions option) : this(cookie)
        {
            Option = option;
        }

        /// <summary>
        /// Construct a dirsync control with cookie and max. bytes. For a initial search request, the cookie can safely be set to null.
        /// </summary>
        /// <param name="cookie">
        /// IDirectorySynchronizationCookie object that contains the cookie for dirsync control.
        /// To start retrieving incremental changes for the first time, that is, from the beginning, specify an instance of the <see cref="DirSyncCookie"/> class whose Cookie property contains an empty byte array. 
        /// In this case, the server ignores the value passed in the <paramref name="option"/> argument of the ObjectSecurity property and instead returns the rights-filtering option with the following flags set:
        /// ROOT_FIRST_ORDER
        /// ANCESTORS_FIRST_ORDER            
        /// </param>
        /// <param name="option">DirectorySynchronizationOptions.</param>
        /// <param name="attributeCount">Defines that anmount of bytes in packet.</param>
        public DirSyncExRequestControl(byte[] cookie, DirectorySynchronizationOptions option, int attributeCount) : this(cookie, option)
        {
            AttributeCount = attributeCount;
        }

        /// <summary>
        /// IDirectorySynchronizationCookie object that contains the cookie for dirsync control.
        /// To start retrieving incremental changes for the first time, that is, from the beginning, specify an instance of the IDirectorySynchronizationCookie class whose Cookie property contains an empty byte array. 
        /// In this case, the server ignores the value passed in the option argument of the IDirectorySynchronization constructor and instead returns the rights-filtering option with the following flags set:
        /// DirectorySynchronizationOptions.ParentsFirst; 
        /// DirectorySynchronizationOptions.ObjectSecurity.
        /// </summary>
        public byte[] Cookie
        {
            // Returns an empty array in place of null, though GetValue still encodes the raw
            // field.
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
            set
            {
                dirsyncCookie = value;
            }
        }

        /// <summary>
        /// See <see cref="DirectorySynchronizationOptions"/>
        /// </summary>
        public DirectorySynchronizationOptions Option { get; set; }

        /// <summary>
        /// Maximum number of bytes that should be returned by the client.
        /// </summary>
        public int AttributeCount
        {
            get { return attrCount; }
            set
            {
                // Zero is accepted; only negative values are rejected.
                if (value < 0)
                {
                    throw new System.ArgumentException(
                       "AttributeCount");
                }
                attrCount = value;
            }
        }

        public override byte[] GetValue()
        {
            var ary = new object[]
            {
                (int) Option,
                AttributeCount,
                dirsyncCookie
            };
            // Encoded as a BER sequence of two integers and an octet string, in that order:
            // options, size limit, cookie.
            return BerConverter.Encode("{iio}", ary);
        }
    }
}
