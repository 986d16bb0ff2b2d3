using System;

namespace Cyverex.PolicyManager
{
    /// <summary>One record of the service adoption cache table: its text columns (data1..data8) and when
    /// it was collected (the CollectedAt column).</summary>
    public class CaheDataRecord
    {
        public string Data1 { get; set; }
        public string Data2 { get; set; }
        public string Data3 { get; set; }
        public string Data4 { get; set; }
        public string Data5 { get; set; }
        public string Data6 { get; set; }
        public string Data7 { get; set; }
        public string Data8 { get; set; }
        public DateTime LastUpdatedTime { get; set; }
    }
}
