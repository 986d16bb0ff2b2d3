/*
 * Holds service adoption results: a total user count and collection time, plus a map from each
 * adoption table to whether it has records, its active user count and its own collection time.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager
{
    public class ServiceAdoptionInformationDetails
    {
        public bool HasAnyRecords { get;set;}
        public long ActiveUsers {get;set;}
        public DateTime? CollectedAt { get;set;}
    }

    public class ServiceAdoptionInformation
    {
        public long TotalUsersCount { get; set; }
        public DateTime? CollectedAt {get;set;}
        public Dictionary<DbServiceAdoptionTables, ServiceAdoptionInformationDetails> MapInfos { get;set;}
    }
}
