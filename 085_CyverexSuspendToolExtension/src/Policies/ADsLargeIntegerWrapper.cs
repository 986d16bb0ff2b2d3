using System;
using System.Xml.Serialization;
using ActiveDs;
using System.Runtime.InteropServices;

namespace Cyverex.SuspendTool.Extension.Policies
{
    #region ADsLargeIntegerWrapper
    /// <summary>
    /// The ADsLargeInteger interface exposes a single property that can be used to set or retrieve a 64-bit integer.
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa772195%28v=vs.85%29.aspx
    /// .Net does not have the implementation of such an interface. There is an ActiveDs.IADsLargeInteger, but if you try to call System.Activator.CreateInstance using the corresponding CLSID, you will get an exception. 
    /// The object referenced excluded by the relevant prog ID.
    /// Hence on our side we provide the naive/simple implementation with access to @long Value.
    /// </summary>
    public class ADsLargeIntegerWrapper
    {
        public ADsLargeIntegerWrapper() { }

        public ADsLargeIntegerWrapper(object liValue)
        {
            if (!(liValue is IADsLargeInteger))
                throw new ArgumentException();

            IADsLargeInteger val = (IADsLargeInteger)liValue;
            // LowPart is cast to uint so it does not spread its sign bit; for example HighPart 1
            // and LowPart -1 give 0x1FFFFFFFF.
            LargeIntegerValue = (((long)val.HighPart) << 32) | (uint)val.LowPart;
        }

        /// <summary>
        /// Only the 64-bit number is serialized; the COM object is rebuilt whenever Value is read.
        /// </summary>
        [XmlAttribute("Value")]
        public long LargeIntegerValue { get; set; }

        [XmlIgnore]
        public IADsLargeInteger Value
        {
            get
            {
                // Every read creates a new COM object, so two reads never return the same
                // instance.
                return GetLargeInteger(LargeIntegerValue);
            }
        }

        private static IADsLargeInteger GetLargeInteger(long val)
        {
            LargeInteger l = (LargeInteger)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("927971F5-0939-11D1-8BE1-00C04FD8D503")));
            l.HighPart = (Int32)(val >> 32);
            // The low 32 bits go through an unchecked Int32 cast, so 0xFFFFFFFF becomes -1 and the
            // round trip in the constructor still works.
            l.LowPart = (Int32)(val & 0xFFFFFFFFL);
            return l;
        }
    }
    #endregion
}
