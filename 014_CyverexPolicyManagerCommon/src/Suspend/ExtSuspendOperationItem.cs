/*
 * XML attributes for one step of a suspend run, listed under ExtSuspendOperationInfo.
 */
using System;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ExtSuspendOperationItem
    {
        [XmlAttribute("OpId")]
        public string OpId { get; set; }

        [XmlAttribute("OpScheduleId")]
        public string OpScheduleId { get; set; }

        [XmlAttribute("OperationDate")]
        public DateTime OperationDate { get; set; }

        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Written as the enum member name in the Status attribute.
        /// </summary>
        [XmlAttribute("Status")]
        public ExtSuspendOpStatusEnum Status { get; set; }

        [XmlAttribute("Payload")]
        public string Payload { get; set; }

        [XmlAttribute("Error")]
        public string Error { get; set; }

        [XmlAttribute("Tag")]
        public string Tag { get; set; }

        /// <summary>
        /// A new step starts as Skip with the current local time and a fresh OpId. OpScheduleId,
        /// Payload, Error and Tag stay null, and XmlSerializer leaves null string attributes out of
        /// the output.
        /// </summary>
        public static Common.Suspend.ExtSuspendOperationItem Create(string id)
        {
            Suspend.ExtSuspendOperationItem item = new Suspend.ExtSuspendOperationItem();
            item.Id = id;
            item.Status = Suspend.ExtSuspendOpStatusEnum.Skip;
            item.OperationDate = DateTime.Now;
            item.OpId = Guid.NewGuid().ToString();
            return item;
        }
    }
}
