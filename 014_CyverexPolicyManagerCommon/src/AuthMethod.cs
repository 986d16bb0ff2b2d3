/*
 * Lists the authentication methods as a data contract named AuthMethod in the service's XML
 * namespace, so each value can travel between client and service. None of the members has an
 * explicit value, so each takes its position counting from 0: AdForms is 0, O365 is 1 and
 * SamlResponse is 15. Inserting a member anywhere but the end renumbers every member after it.
 */
namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    [DataContract(Name = "AuthMethod", Namespace = "http://Cyverex.PolicyManager"), System.Serializable]
    public enum AuthMethod
    {

        [EnumMember]
        AdForms,

        [EnumMember]
        O365,

        [EnumMember]
        WindowsIntegrated,

        [EnumMember]
        Okta,

        [EnumMember]
        CredentialsOnly,

        [EnumMember]
        AppProxy,

        [EnumMember]
        AzureWin,

        [EnumMember]
        ByExternalDatbaseWithTempPassword,

        [EnumMember]
        ByExternalDatbaseWithUsedPassword,

        [EnumMember]
        CertAuthentication,

        [EnumMember]
        MFA,

        [EnumMember]
        Native,

        [EnumMember]
        OAuth,

        [EnumMember]
        PassThrough,

        [EnumMember]
        PingResponse,

        [EnumMember]
        SamlResponse
    }
}
