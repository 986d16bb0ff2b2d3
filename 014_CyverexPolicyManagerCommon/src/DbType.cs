/*
 * Selects one of eight databases, for example as the first argument of IDbManager.QuerySql;
 * explicit values 0 to 7 keep serialized numbers stable.
 */
namespace Cyverex.PolicyManager.Common
{
    using System.Runtime.Serialization;

    [DataContract, System.Serializable]
    public enum DbType
    {

        [EnumMember]
        ConfigurationDb = 0,

        [EnumMember]
        RunHistoryDb = 1,

        [EnumMember]
        ManagementHistroyDb = 2,

        [EnumMember]
        TimeSavingDb = 3,

        [EnumMember]
        WorkItemsDb = 4,

        [EnumMember]
        VaDb = 5,

        [EnumMember]
        ServiceAdoptionDb=6,
        
        [EnumMember]
        ReportsDb=7

 
    };
}
