/*
 * Data holder for a typed link between two Guid-identified items, with its own numeric id and an
 * optional description.
 */
using System;

namespace Cyverex.ServiceManager.Storage.Contracts.Models {

    public class LinkValue {

        public long Id { get; set; }

        public Guid LeftId { get; set; }

        public Guid RightId { get; set; }

        public long TypeId { get; set; }

        public string Description { get; set; }

        public override string ToString() {
            // Description is left out of the text.
            return string.Format("Id:{0} Left: {1} Right: {2} Type:{3}", Id, LeftId, RightId, TypeId);
        }

    }

}
