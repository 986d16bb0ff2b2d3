/*
 * Names numeric LDAP result codes, so casts to and from int keep the exact protocol values.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Models
{
    enum LdapError
    {
        IsLeaf = 35,
        InvalidCredentials = 49,
        ServerDown = 81,
        LocalError = 82,
        EncodingError = 83,
        DecodingError = 84,
        TimeOut = 85,
        AuthUnknown = 86,
        FilterError = 87,
        UserCancelled = 88,
        ParameterError = 89,
        NoMemory = 90,
        ConnectError = 91,
        NotSupported = 92,
        NoResultsReturned = 94,
        /// <summary>
        /// ControlNotFound is 93 though it is listed after 94; each value is set explicitly, so
        /// source order does not matter.
        /// </summary>
        ControlNotFound = 93,
        MoreResults = 95,
        ClientLoop = 96,
        ReferralLimitExceeded = 97,
        SendTimeOut = 112
    }
}
