/*
 * Classifies the kind of returned data. Success is 0, so a field that was never assigned reads as
 * Success.
 */
namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://Cyverex.PolicyManager"), System.Serializable]
    public enum ExtReturnDataTypeEnum
    {

        [EnumMember]
        Success,

        [EnumMember]
        Error,

        [EnumMember]
        Confirm,

        [EnumMember]
        String
    }
}
