using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Backup.Models
{
    public class LinkChange
    {
        public LinkChange()
        {
        }

        /// <summary>
        /// The entity that was changed
        /// </summary>
        public GraphObject Entity { get; set; }

        /// <summary>
        /// Indicates whether the link is reversed. If true, the linked entity is the source of
        /// the change.
        /// </summary>
        public bool IsReversed { get; set; }

        /// <summary>
        /// More info on the link
        /// </summary>
        public LinkPropInfo LinkInfo { get; set; }

        /// <summary>
        /// Entities linked by this change. May be null; IsEmpty treats null the same as empty.
        /// </summary>
        public IEnumerable<GraphObject> Added { get; set; }

        public IEnumerable<GraphObject> Removed { get; set; }

        /// <summary>
        /// CorrelationId and SourceId are free-form strings; nothing in this class checks their
        /// values.
        /// </summary>
        public string CorrelationId { get; set; }
        public string SourceId { get; set; }

        public DateTime? ChangeTime { get; set; }

        /// <summary>
        /// Indicates whether this change holds no added and no removed entities, i.e. both
        /// sets are empty or null.
        /// </summary>
        public bool IsEmpty()
        {
            // Added and Removed may be enumerated again by Any(), so lazy sequences are
            // re-evaluated on each call.
            return (this.Added   == null || !this.Added.Any())   &&
                   (this.Removed == null || !this.Removed.Any());
        }
    }
}
