using System;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// One virtual attribute value of an object: the attribute's id, name and type, and the value in the column its
    /// type uses (text; integer, also dates as ticks; or bytes).
    /// </summary>
    public class VaData
    {
        public Guid AttrId { get; set; }
        public string AttrName { get; set; }
        public VaTypeEnum Type { get; set; }
        public string ValueStr { get; set; }
        public long? ValueInt { get; set; }
        public byte[] ValueBlob { get; set; }
    }
}
