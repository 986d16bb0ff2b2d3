/*
 * Serializable migration mode; Testing is 0 and therefore the default value.
 */
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Migrate
{
    [DataContract]
    [System.Serializable]
    public enum MigrateModeEnum
    {
        [EnumMember]
        Testing,
        [EnumMember]
        Migration
    }
}
