using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// One shell command of a rule (query, action, pre/post command or related rule to run), with its parameter values.
    /// </summary>
    [DataContract]
    public class CmdLetCommand
    {
        [DataMember]
        public string Command { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Module { get; set; }

        [DataMember]
        public PsCommandTypeEnum CommandType { get; set; }

        [DataMember]
        public string ExtModuleID { get; set; }

        [DataMember]
        public string ExtModuleVersion { get; set; }

        [DataMember]
        public string ExtCommandID { get; set; }

        [DataMember]
        public string PropertySetName { get; set; }

        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public List<CmdLetParamsInfo> Parameters { get; set; }

        [DataMember]
        public List<CmdLetParamsInfo> CommonParameters { get; set; }

        [DataMember]
        public List<CmdLetParamsInfo> BehaviorParameters { get; set; }

        /// <summary>
        /// Deep copy through the data contract, so the lists of the copy can be changed on their own.
        /// </summary>
        public CmdLetCommand Copy()
        {
            var serializer = new DataContractSerializer(typeof(CmdLetCommand));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, this);
                ms.Position = 0;
                using (var xr = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max))
                {
                    return (CmdLetCommand)serializer.ReadObject(xr);
                }
            }
        }
    }
}
