/*
 * Holds one record's correlation state: ids, checkpoint, change type and reverse links keyed by
 * name, with Links starting empty.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Contracts.Models
{
    internal class RecordCorrelation
    {
        public RecordCorrelation(string recordId, string objectId, string corellationId, string checkpointId, objectChangeType changeType)
        {
            this.Links = new Dictionary<string, CorrelationProperty>();
            this.RecordId = recordId;
            this.ObjectId = objectId;
            this.ChangeType = changeType;
            this.CheckpointId = checkpointId;
            this.corellationId = corellationId;
        }

        public objectChangeType ChangeType { get; }

        public string RecordId { get; }

        public string ObjectId { get; }

        public string CheckpointId { get; }

        private string corellationId;
        public string CorellationId
        {
            get { return corellationId; }
            set
            {
                // Updated turns true only when a non-null value replaces null, and never resets.
                // The constructor writes the field directly, so it never sets Updated. Built with
                // null and later set to "abc" gives true; built with "abc" and set to "def" stays
                // false.
                if (value != null && corellationId == null)
                {
                    Updated = true;
                }

                corellationId = value;
            }
        }

        public bool Updated { get; private set; }
        public string Type { get; set; }
        public Dictionary<string, CorrelationProperty> Links { get; set; }
    }
}
