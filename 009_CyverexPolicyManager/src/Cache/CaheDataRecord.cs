namespace Cyverex.PolicyManager
{
    /// <summary>One record of the service adoption cache table: its three text columns (data1..data3).</summary>
    public class CaheDataRecord
    {
        public string Data1 { get; set; }
        public string Data2 { get; set; }
        public string Data3 { get; set; }
    }
}
