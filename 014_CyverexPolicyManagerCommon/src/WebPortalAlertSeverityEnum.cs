/*
 * Web portal alert severity; Informaton is its only member, with value zero.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable]
    [DataContract]
    public enum WebPortalAlertSeverityEnum
    {
        [EnumMember] Informaton,
    }
}
