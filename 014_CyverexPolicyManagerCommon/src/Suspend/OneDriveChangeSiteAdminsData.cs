/*
 * Defines list-based JSON payloads that record site admins added, mailbox delegates added, owners
 * per object, subordinates moved under a new manager, and groups whose ownership moves. Each list
 * property is written through SingleOrArrayWriteConverter. Each type's Create method starts its
 * list empty, and the Add helpers append one entry per call. If an instance is built with new
 * instead of Create, its list is null and Add throws NullReferenceException.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common.Suspend
{
    public class OneDriveChangeSiteAdminsData : ValueJsonData<OneDriveChangeSiteAdminsData>
    {
        [Newtonsoft.Json.JsonProperty("addedSiteAdmins")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<OneDriveSiteAdminData>))]
        public List<OneDriveSiteAdminData> NewSiteAdmins { get; set; }

        /// <summary>
        /// Appends one entry without checking for duplicates, so adding the same id twice writes
        /// two identical entries.
        /// </summary>
        public void Add(string id, string name, string upn, string mail, string tag = null)
        {
            NewSiteAdmins.Add(new OneDriveSiteAdminData { Id = id, Upn = upn, Name = name, Tag = tag, Mail = mail });
        }

        public static OneDriveChangeSiteAdminsData Create()
        {
            return new OneDriveChangeSiteAdminsData { NewSiteAdmins = new List<OneDriveSiteAdminData>() };
        }
    }

    public class MailboxDelegatesData : ValueJsonData<MailboxDelegatesData>
    {
        /// <summary>
        /// Delegates reuse OneDriveSiteAdminData, so each delegate is written with the same id,
        /// Name, Upn, mail and tag keys as a site admin.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("addedDelegates")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<OneDriveSiteAdminData>))]
        public List<OneDriveSiteAdminData> NewDelegates { get; set; }

        public void Add(string id, string name, string upn, string mail, string tag = null)
        {
            NewDelegates.Add(new OneDriveSiteAdminData { Id = id, Upn = upn, Name = name, Tag = tag, Mail = mail });
        }

        public static MailboxDelegatesData Create()
        {
            return new MailboxDelegatesData { NewDelegates = new List<OneDriveSiteAdminData>() };
        }
    }


    public class ObjectIdAndNameWithOwnersData : ValueJsonData<ObjectIdAndNameWithOwnersData>
    {
        [Newtonsoft.Json.JsonProperty("owners")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<ObjectIdAndNameData>))]
        public List<ObjectIdAndNameData> NewOwners { get; set; }

        [Newtonsoft.Json.JsonProperty("id")] 
        public string Id
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("dn")]
        public string Dn
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("mail")]
        public string Mail
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("tag")]
        public string Tag
        {
            get;
            set;
        }

        /// <summary>
        /// The newOwners list is stored by reference, not copied. Later changes to the caller's
        /// list appear in this payload, and a null argument leaves NewOwners null.
        /// </summary>
        public static ObjectIdAndNameWithOwnersData Create(string id, string dn, string mail, string tag, List<ObjectIdAndNameData> newOwners)
        {
            return new ObjectIdAndNameWithOwnersData { Id = id, Tag = tag, Dn = dn, Mail = mail, NewOwners = newOwners };
        }
    }

    [Serializable]
    public class ChangeSubordinatesJsonData : ValueJsonData<ChangeSubordinatesJsonData>
    {
        /// <summary>
        /// This property has no JsonProperty attribute, so default Newtonsoft naming writes it as
        /// NewManager, while the list beside it uses the camel-case key changedSubordinates.
        /// </summary>
        public ObjectIdAndNameData NewManager
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("changedSubordinates")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<ObjectIdAndNameData>))]
        public List<ObjectIdAndNameData> ChangedSubordinates { get; set; }

        public static ChangeSubordinatesJsonData Create(ObjectIdAndNameData newManager)
        {
            return new ChangeSubordinatesJsonData { NewManager = newManager, ChangedSubordinates = new List<ObjectIdAndNameData>() };
        }
    }

    [Serializable]
    public class TransferGroupOwnershipJsonData : ValueJsonData<TransferGroupOwnershipJsonData>
    {
        /// <summary>
        /// Likewise written under its property name NewOwner, next to the lowercase groups key.
        /// </summary>
        public ObjectIdAndNameData NewOwner
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("groups")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<ObjectIdAndNameData>))]
        public List<ObjectIdAndNameData> Groups { get; set; }

        public static TransferGroupOwnershipJsonData Create(ObjectIdAndNameData newOwner)
        {
            return new TransferGroupOwnershipJsonData { NewOwner = newOwner, Groups = new List<ObjectIdAndNameData>() };
        }
    }

    [Serializable]
    public class TransferSecondaryGroupOwnershipJsonData : ValueJsonData<TransferSecondaryGroupOwnershipJsonData>
    {
        /// <summary>
        /// Each entry carries a group's own id, dn, mail and tag plus its own owners list, so one
        /// payload can hold several groups, each with several owners.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("groups")]
        [Newtonsoft.Json.JsonConverter(typeof(SingleOrArrayWriteConverter<ObjectIdAndNameWithOwnersData>))]
        public List<ObjectIdAndNameWithOwnersData> Groups { get; set; }

        public static TransferSecondaryGroupOwnershipJsonData Create()
        {
            return new TransferSecondaryGroupOwnershipJsonData { Groups = new List<ObjectIdAndNameWithOwnersData>() };
        }


    }
}
