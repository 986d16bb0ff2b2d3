namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    [DataContract, System.Serializable]
    public enum CreatorIdentityTypeEnum
    {

        [EnumMember]
        NotSet = 0,

        /// <summary>
        /// Values are explicit, so order does not matter; CyverexService is 255.
        /// </summary>
        [EnumMember]
        CyverexService = 255,

        [EnumMember]
        WindowsIdentity = 1,

        [EnumMember]
        Individual = 256,

        [EnumMember]
        Tag = 257,

        [EnumMember]
        User = 258,
    }
}
