using Cyverex.ServiceManager.Office365.Contracts.Common;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;

namespace Cyverex.ServiceManager.Office365.Contracts.Models.OneDrive
{
    /// <summary>
    /// Common fields of a drive item: who created and last modified it and when, its description,
    /// ETag, name, parent location and web URL. Creator and modifier appear twice, once as
    /// IdentitySet and once as a plain GraphObject. Every property passes through the inherited
    /// GetMember and SetMember calls.
    /// </summary>
    public class BaseItem : GraphObject
    {
        /// <summary>
        /// IdentitySet comes from the Common namespace; createdByUser below holds the creator as an
        /// untyped GraphObject instead.
        /// </summary>
        public IdentitySet createdBy { get { return GetMember<IdentitySet>(); } set { SetMember(value); } }

        public DateTimeOffset? createdDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public string description { get { return GetMember<string>(); } set { SetMember(value); } }

        public string eTag { get { return GetMember<string>(); } set { SetMember(value); } }

        public IdentitySet lastModifiedBy { get { return GetMember<IdentitySet>(); } set { SetMember(value); } }

        public DateTimeOffset? lastModifiedDateTime { get { return GetMember<DateTimeOffset?>(); } set { SetMember(value); } }

        public string name { get { return GetMember<string>(); } set { SetMember(value); } }

        public ItemReference parentReference { get { return GetMember<ItemReference>(); } set { SetMember(value); } }

        public string webUrl { get { return GetMember<string>(); } set { SetMember(value); } }

        /// <summary>
        /// Plain GraphObject rather than a typed user model, so its fields are only reachable
        /// through GraphObject's own members.
        /// </summary>
        public GraphObject createdByUser { get { return GetMember<GraphObject>(); } set { SetMember(value); } }
        public GraphObject lastModifiedByUser { get { return GetMember<GraphObject>(); } set { SetMember(value); } }

    }
}
