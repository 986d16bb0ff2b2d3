using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// An object picker section of an extension definition and the commands it offers.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PickerAvaliableCommands
    {
        [DataMember]
        public string SectionName { get; set; }

        [DataMember]
        public List<PoShCommandRef> AvaliableCommands { get; set; }
    }
}
