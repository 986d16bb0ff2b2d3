/*
 * Serializable data contract with seven members, each marked DataMember so that a data contract
 * serializer writes them all: a report title, a file name, text data, a zipped flag, a type
 * string, an error string and a raw byte array.
 */
using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Misc
{
    [Serializable]
    [DataContract]
    public class DownloadReportAnswer
    {
        [DataMember]
        public string ReportTitle { get; set; }


        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public bool IsZipped { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public byte[] Zip { get; set; }
    }
}
