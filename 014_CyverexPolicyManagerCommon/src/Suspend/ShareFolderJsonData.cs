/*
 * Defines list-based JSON payloads. ShareFolderJsonData is a home folder record with the sids
 * revoked from and added to it. The others hold a list of groups, entries moved into and out of
 * admin units, member and owner changes for groups, and a list of members. Each type's Create
 * method starts every list empty, and each list is written through SingleOrArrayWriteConverter.
 * Entries go in through the Add and PutTo helpers or directly on the lists. If an instance is
 * built without Create, its lists are null and the helpers throw NullReferenceException.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ShareFolderJsonData : ValueJsonData<ShareFolderJsonData>
    {
        [Newtonsoft.Json.JsonProperty("homeFolder")]
        public string HomeFolder { get; set; }

        [Newtonsoft.Json.JsonProperty("homeDrive")]
        public string HomeDrive { get; set; }

        /// <summary>
        /// AttrWasCleared and WasDeleted are independent flags, so a payload can record either one,
        /// both or neither. Both start false because Create never sets them.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("attrWasCleared")]
        public bool AttrWasCleared { get; set; }

        [Newtonsoft.Json.JsonProperty("wasDeleted")]
        public bool WasDeleted { get; set; }

        [Newtonsoft.Json.JsonProperty("revoked")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<SidWithNameData>))]
        public List<SidWithNameData> RevokedSids { get; set; }

        [Newtonsoft.Json.JsonProperty("added")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<SidWithNameData>))]
        public List<SidWithNameData> AddedSids { get; set; }

        /// <summary>
        /// HomeFolder and HomeDrive are stored as passed. Both sid lists start empty, so callers
        /// can add to them at once.
        /// </summary>
        public static ShareFolderJsonData Create(string homeFolder, string homeDrive)
        {
            return new ShareFolderJsonData
            {
                RevokedSids = new List<SidWithNameData>(), 
                AddedSids = new List<SidWithNameData>(), 
                HomeFolder = homeFolder, 
                HomeDrive = homeDrive
            };
        }
    }

    [Serializable]
    public class ADGroupsJsonData : ValueJsonData<ADGroupsJsonData>
    {
        [Newtonsoft.Json.JsonProperty("groups")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<ADGroupJsonData>))]
        public List<ADGroupJsonData> Groups { get; set; }

        public static ADGroupsJsonData Create()
        {
            return new ADGroupsJsonData { Groups = new List<ADGroupJsonData>() };
        }

        /// <summary>
        /// The parameter order is id, dn, sid, mail, tag, while ADGroupJsonData declares sid first,
        /// so positional callers must follow this method's order. Duplicates are not filtered.
        /// </summary>
        public void Add(string id, string dn, string sid, string mail, string tag = null)
        {
            Groups.Add(new ADGroupJsonData { Dn = dn, Id = id, Sid = sid, Mail = mail, Tag = tag });
        }
    }

    [Serializable]
    public class MS365RelocateToAUJsonData : ValueJsonData<MS365RelocateToAUJsonData>
    {
        [Newtonsoft.Json.JsonProperty("removedFromAU")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<MS365AdminUnitJsonData>))]
        public List<MS365AdminUnitJsonData> RemovedFromAU { get; set; }

        [Newtonsoft.Json.JsonProperty("addedToAU")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<MS365AdminUnitJsonData>))]
        public List<MS365AdminUnitJsonData> AddedToAU { get; set; }

        public static MS365RelocateToAUJsonData Create()
        {
            return new MS365RelocateToAUJsonData { AddedToAU = new List<MS365AdminUnitJsonData>(), RemovedFromAU = new List<MS365AdminUnitJsonData>() };
        }

        /// <summary>
        /// Both PutTo methods build the entry inline, with tag defaulting to null. The same id can
        /// appear in both lists if a caller adds it to each.
        /// </summary>
        public void PutToRemovedList(string id, string displayName, string tag = null)
        {
            RemovedFromAU.Add(new MS365AdminUnitJsonData { Id = id, Dn = displayName, Tag = tag });
        }

        public void PutToAddedList(string id, string displayName, string tag = null)
        {
            AddedToAU.Add(new MS365AdminUnitJsonData { Id = id, Dn = displayName, Tag = tag });
        }
    }

    [Serializable]
    public class MS365GroupsJsonData : ValueJsonData<MS365GroupsJsonData>
    {
        /// <summary>
        /// Create does not set NewOwner, unlike the four lists, so it stays null until assigned.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("newOwner")]
        public ObjectIdAndNameData NewOwner
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("removedFromGroups")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<MS365GroupJsonData>))]
        public List<MS365GroupJsonData> RemovedFromGroups { get; set; }

        [Newtonsoft.Json.JsonProperty("removedFromGroupOwners")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<MS365GroupJsonData>))]
        public List<MS365GroupJsonData> RemovedFromGroupOwners { get; set; }

        [Newtonsoft.Json.JsonProperty("addedAsMemberGroups")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<MS365GroupJsonData>))]
        public List<MS365GroupJsonData> AddedAsMemberGroups { get; set; }

        [Newtonsoft.Json.JsonProperty("addedAsOwnerGroups")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<MS365GroupJsonData>))]
        public List<MS365GroupJsonData> AddedAsOwnerGroups { get; set; }

        public static MS365GroupsJsonData Create()
        {
            return new MS365GroupsJsonData
            {
                RemovedFromGroups = new List<MS365GroupJsonData>(), 
                RemovedFromGroupOwners = new List<MS365GroupJsonData>(), 
                AddedAsMemberGroups = new List<MS365GroupJsonData>(),
                AddedAsOwnerGroups = new List<MS365GroupJsonData>()
            };
        }
    }

    [Serializable]
    public class ADMembersJsonData : ValueJsonData<ADMembersJsonData>
    {
        [Newtonsoft.Json.JsonProperty("members")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<ADMemberJsonData>))]
        public List<ADMemberJsonData> Members { get; set; }

        public static ADMembersJsonData Create()
        {
            return new ADMembersJsonData { Members = new List<ADMemberJsonData>() };
        }

        /// <summary>
        /// Adds one member together with its type string. Like ADGroupsJsonData.Add, it keeps
        /// duplicates and relies on Create having built the list.
        /// </summary>
        public void Add(string id, string dn, string sid, string mail, string type, string tag = null)
        {
            Members.Add(new ADMemberJsonData { Dn = dn, Id = id, Sid = sid, Mail = mail, Type = type, Tag = tag });
        }
    }
}
