/*
 * Defines the authority schema: authentication proxy settings, roles identified by a claim,
 * principals that come from a source authority, accounts with claims and profile elements, and a
 * root object that gathers these collections. Roles and principals reference each other through
 * arrays on both sides. Profile elements point back to their account both by id and by object.
 * Every member stores its value through GetMember/SetMember except those on authorityRoot, which
 * are ordinary auto-properties.
 */
using System.IO;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Authority
{
    /// <summary>
    /// Placed in the System category of ServiceSettingType.
    /// </summary>
    [DefaultCategory("ServiceSettingType", "System")]
    public class authenticationSettings : componentSettings
    {

        public authenticationSettings()
        {
            // Sets the graph type name through the SetObjectType extension rather than assigning
            // objectType directly, as the other classes do.
            this.SetObjectType("cyverex.graph.authenticationSettings");
        }


        /// <summary>
        /// proxyEnabled, proxyUrl and proxyHeaders are separate members, so a URL or headers can be
        /// stored while the switch is off.
        /// </summary>
        public bool proxyEnabled
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }


        public string proxyUrl
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public string[] proxyHeaders
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

    }


    public class authorityRole : directoryObject
    {

        /// <summary>
        /// Required, System and in the default set; it is the only Required member declared on this
        /// class.
        /// </summary>
        [Required]
        [System]
        [DefaultSet]
        public string claim
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// Mirrors authorityPrincipal.roles. The two arrays are separate members, so keeping them
        /// consistent is up to the code that fills them.
        /// </summary>
        public authorityPrincipal[] principals
        {
            get { return GetMember<authorityPrincipal[]>(); }
            set { SetMember(value); }
        }

    }


    public class authorityPrincipal : directoryObject
    {

        [Required]
        [DefaultSet]
        public sourceAuthority source
        {
            get { return GetMember<sourceAuthority>(); }
            set { SetMember(value); }
        }


        [Required]
        [DefaultSet]
        public principalType type
        {
            get { return GetMember<principalType>(); }
            set { SetMember(value); }
        }


        [System]
        [DefaultSet]
        public string externalId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public string externalSystemId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [AnrSet]
        public string alternateName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public authorityRole[] roles
        {
            get { return GetMember<authorityRole[]>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// assignedRoles is a read-only string array, while assignedRole below is a single required
        /// principalRole hidden from columns; the two are independent members.
        /// </summary>
        [ReadOnly]
        public string[] assignedRoles
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }


        [Required]
        [HideColumn]
        public principalRole assignedRole
        {
            get { return GetMember<principalRole>(); }
            set { SetMember(value); }
        }

    }


    public class account : directoryObject
    {

        /// <summary>
        /// Uses the same sourceAuthority type as authorityPrincipal.source, but here it is also
        /// marked System.
        /// </summary>
        [Required]
        [System]
        [DefaultSet]
        public sourceAuthority sourceType
        {
            get { return GetMember<sourceAuthority>(); }
            set { SetMember(value); }
        }


        [System]
        [DefaultSet]
        public string sourceId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        [DefaultSet]
        public string externalId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        [System]
        [DefaultSet]
        public authorityClaim[] claims
        {
            get { return GetMember<authorityClaim[]>(); }
            set { SetMember(value); }
        }


        public entity[] createdObjects
        {
            get { return GetMember<entity[]>(); }
            set { SetMember(value); }
        }


        public accountProfileElement[] profileElements
        {
            get { return GetMember<accountProfileElement[]>(); }
            set { SetMember(value); }
        }


        [Computed]
        public Stream photo
        {
            get { return GetMember<Stream>(); }
            set { SetMember(value); }
        }

    }


    public class accountProfileElement : directoryObject
    {

        public string data
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        /// <summary>
        /// accountId and account both lead to the owning account: one as a System-marked string,
        /// the other as the object itself.
        /// </summary>
        [System]
        public string accountId
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public account account
        {
            get { return GetMember<account>(); }
            set { SetMember(value); }
        }

    }


    /// <summary>
    /// Unlike every other class here, its collections are plain auto-properties, so they bypass
    /// GetMember/SetMember and carry no schema attributes.
    /// </summary>
    public class authorityRoot : singletonEntity
    {
        public authorityPrincipal[] principals { get; set; }
        public authorityRole[] roles { get; set; }
        public account[] accounts { get; set; }
        public accountProfileElement[] profileElements { get; set; }
    }


    /// <summary>
    /// Four plain strings with no attributes; as a GraphObject, it sets no objectType in a
    /// constructor.
    /// </summary>
    public class authorityClaim : GraphObject
    {

        public string type
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public string value
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public string valueType
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }


        public string issuer
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

    }

}
