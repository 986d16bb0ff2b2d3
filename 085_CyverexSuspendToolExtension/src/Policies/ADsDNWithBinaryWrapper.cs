/*
 * Holds an ADSI DN-with-binary value as two XML attributes so it can be serialized, and rebuilds a
 * live COM object from them through Value.
 */
using ActiveDs;
using System;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class ADsDNWithBinaryWrapper
    {
        public ADsDNWithBinaryWrapper()
        {
        }

        /// <summary>
        /// Throws ArgumentException for any value, null included, that does not implement
        /// IADsDNWithBinary.
        /// </summary>
        public ADsDNWithBinaryWrapper(object dnValue)
        {
            if (!(dnValue is IADsDNWithBinary))
            {
                throw new ArgumentException();
            }

            var netValue = (IADsDNWithBinary)dnValue;

            DN = netValue.DNString;
            BinaryPart = (byte[])netValue.BinaryValue;
        }

        [XmlAttribute("Binary")]
        public byte[] BinaryPart { get; set; }
        
        [XmlAttribute("DN")]
        public string DN { get; set; }
        
        [XmlIgnore]
        public IADsDNWithBinary Value
        {
            get
            {
                // Each read creates a new COM instance from the fixed CLSID and copies the current
                // DN and bytes into it, so changes to that object do not reach this wrapper.
                DNWithBinary obj = (DNWithBinary)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("7E99C0A3-F935-11D2-BA96-00C04FB6D0D1")));
                obj.DNString = DN;
                obj.BinaryValue = BinaryPart;
                return obj;
            }
        }
    }
}
