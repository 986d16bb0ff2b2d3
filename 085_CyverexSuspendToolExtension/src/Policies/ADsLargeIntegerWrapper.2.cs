/*
 * Splits an ADSI large integer into its signed 32-bit low and high halves for XML serialization,
 * and rebuilds a new LargeInteger from them through Value.
 */
using ActiveDs;
using System;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class ADsLargeIntegerWrapper
    {
        public ADsLargeIntegerWrapper()
        {
        }

        /// <summary>
        /// Rejects null and any input not implementing IADsLargeInteger.
        /// </summary>
        public ADsLargeIntegerWrapper(object dnValue)
        {
            if (!(dnValue is IADsLargeInteger))
            {
                throw new ArgumentException();
            }

            IADsLargeInteger netValue = (IADsLargeInteger)dnValue;
            HighPart = netValue.HighPart;
            LowPart = netValue.LowPart;
        }

        [XmlAttribute]
        public int LowPart { get; set; }

        /// <summary>
        /// With no XmlAttribute marker, XmlSerializer writes HighPart as a child element, while
        /// LowPart is written as an attribute.
        /// </summary>
        public int HighPart { get; set; }

        [XmlIgnore]
        public IADsLargeInteger Value
        {
            get
            {
                LargeInteger obj = new LargeInteger();
                obj.LowPart = LowPart;
                obj.HighPart = HighPart;
                return obj;
            }
        }
    }
}
