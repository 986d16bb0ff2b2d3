using System;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common { 
    [DataContract]
    [Serializable]
#if SERVER_ILREPACK
    public
#endif
    class UpdateScheduleInfo {
        public static class ProductIds {
            public const string Administrator = Cyverex.PolicyManager.Common.ProductIds.CyverexAdmin;
        }

        [DataMember]
        public DateTime ScheduledDateTime { get; set; }

        [DataMember]
        public string ProductId { get; set; }
    }
}
