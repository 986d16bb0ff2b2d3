/*
 * Holds an ADSI DN-with-string value as two XML attributes for serialization, and Value builds a
 * fresh COM object from them on each read.
 */
using ActiveDs;
using System;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class ADsDNWithStringWrapper
    {
        public ADsDNWithStringWrapper()
        {
        }

        /// <summary>
        /// Rejects null and any object not implementing IADsDNWithString with ArgumentException.
        /// </summary>
        public ADsDNWithStringWrapper(object dnValue)
        {
            if (!(dnValue is IADsDNWithString))
            {
                throw new ArgumentException();
            }

            IADsDNWithString netValue = (IADsDNWithString)dnValue;

            DN = netValue.DNString;
            String = netValue.StringValue;
        }

        [XmlAttribute("String")]
        public string String { get; set; }

        [XmlAttribute("DN")]
        public string DN { get; set; }

        [XmlIgnore]
        public IADsDNWithString Value
        {
            get
            {
                // The CLSID-created instance receives the stored DN and string, and edits to it do
                // not flow back to this wrapper.
                DNWithString obj = (DNWithString)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("334857CC-F934-11D2-BA96-00C04FB6D0D1")));
                obj.DNString = DN;
                obj.StringValue = String;
                return obj;
            }
        }
    }
}
