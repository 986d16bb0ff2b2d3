/*
 * Lists the email back-end kinds under the data contract name EmailSettingsType, which differs
 * from the C# type name. Smtp is 0, and SMTP_EMAIL_BACKEND is a separate member with value 4.
 */
namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    [DataContract(Name = "EmailSettingsType", Namespace = "http://Cyverex.PolicyManager"), System.Serializable]
    public enum EmailSettingsTypeEnum
    {

        [EnumMember]
        Smtp,

        [EnumMember]
        Exo,

        [EnumMember]
        Contacts,

        [EnumMember]
        Exchange,

        [EnumMember]
        SMTP_EMAIL_BACKEND
    }
}
