using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.LicenseProfiles
{
    /// <summary>
    /// Constants used during license profile eligibility or w/licensing
    /// </summary>
    public static class LicenseProfileConstants
    {
        /// <summary>
        /// When all other than specified licenses should be used in license profile
        /// </summary>
        public const string AllOtherLicenseConfig = "[***]";
    }

    /// <summary>
    /// Indicates scope in licensing, either in tenant or in prticular AUs set
    /// </summary>
    [DataContract]
    [System.Serializable]
    public enum LicenseProfileScopeEnum
    {
        /// <summary>
        /// Not assigned
        /// </summary>
        [EnumMember]
        NotAssigned = 0,
        /// <summary>
        /// All avaliable licnese profiles in tenant to be used for licensing
        /// </summary>
        [EnumMember]
        AllAdminUnits,
        /// <summary>
        /// Specified set of licnese profiles to be used for licensing
        /// </summary>
        [EnumMember]
        SpecifiedAdminUnits,
        [EnumMember]
        Custom = 3,
        [EnumMember]
        Inclusive = 4
    }

    /// <summary>
    /// SLicense profile enforcement mode
    /// </summary>
    [DataContract]
    [System.Serializable]
    public enum EnforcementEnum
    {
        /// <summary>
        /// Default, consider the value as not set
        /// </summary>
        [EnumMember]
        Default = 0,
        /// <summary>
        /// Asign mode, enforce assignment of specified licenses
        /// </summary>
        [EnumMember]
        Assign,
        /// <summary>
        /// Revoke mode, enforce removal of specified licenses
        /// </summary>
        [EnumMember]
        Revoke,
        /// <summary>
        /// Not to assign or revoke any license, but grant user choice of license as he want during self-license assignment
        /// </summary>
        [EnumMember]
        FreeSelected = 2 * 2,//4
        /// <summary>
        /// Not to assign or revoke any license, but grant user choice of license as he want during self-license assignment
        /// </summary>
        [EnumMember]
        FreeUnselected = 2 * 2 * 2 * 2,//16
        /// <summary>
        /// Not to assign or revoke any license and exclude feature of self-license assignemnt
        /// </summary>
        [EnumMember]
        Readonly = 2 * 2 * 2 * 2 * 2,//32
        [EnumMember]
        Mandatory = 33,
        [EnumMember]
        Optional = 34,
        [EnumMember]
        OptionalProhibited = 35,
        [EnumMember]
        Report = 36,
        [EnumMember]
        ReportAssigned = 37,
        [EnumMember]
        ReportOverage = 38,
        [EnumMember]
        Monitor_Enforce = 39
    }

    /// <summary>
    /// Visibility of license profiles in forms
    /// </summary>
    [DataContract]
    [System.Serializable]
    public enum VisibilityEnum
    {
        /// <summary>
        /// Use default value
        /// </summary>
        [EnumMember]
        Default = 0,
        /// <summary>
        /// Always visible in authorized form
        /// </summary>
        [EnumMember]
        Always,
        /// <summary>
        /// Visible to requester and approvers, only assigned profiles will be allowed to save
        /// </summary>
        [EnumMember]
        OnlyAssigned,
        [EnumMember]
        Hide = 3,
        [EnumMember]
        Invisible = 4
    }
}
