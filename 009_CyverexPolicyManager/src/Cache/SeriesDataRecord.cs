namespace Cyverex.PolicyManager
{
    /// <summary>One record of a data series: eight real and eight integer columns (dataR1/dataI1 .. dataR8/dataI8).</summary>
    public class SeriesDataRecord
    {
        public double DataR1 { get; set; }
        public int DataI1 { get; set; }
        public double DataR2 { get; set; }
        public int DataI2 { get; set; }
        public double DataR3 { get; set; }
        public int DataI3 { get; set; }
        public double DataR4 { get; set; }
        public int DataI4 { get; set; }
        public double DataR5 { get; set; }
        public int DataI5 { get; set; }
        public double DataR6 { get; set; }
        public int DataI6 { get; set; }
        public double DataR7 { get; set; }
        public int DataI7 { get; set; }
        public double DataR8 { get; set; }
        public int DataI8 { get; set; }
    }
}
